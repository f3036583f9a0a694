using System;
using System.Collections.Generic;

namespace ShorterLoading;

// A nearest-first merge of points driven off a plain grid of squares.
internal static class LakeMerge
{
  // Connected merge over a Unity-free point type. A point merges with the nearest candidate strictly
  // within range that `same` does not exclude; same-distance candidates go to the one earliest in
  // the working order. Merging points p and q yields their midpoint.
  internal static List<T> Merge<T>(IList<T> input, float range, Func<T, float> x, Func<T, float> y,
      Func<T, T, float> distance, Func<T, T, bool> same, Func<T, T, T> midpoint)
  {
    var n = input.Count;
    var items = new T[n];
    // Live entries are order[first..first + alive]; a merge removes one with the
    // swap-with-last below.
    var order = new int[n];
    // position[i]: where item i sits in order (entries move around).
    var position = new int[n];
    for (var i = 0; i < n; i++)
    {
      items[i] = input[i];
      order[i] = i;
      position[i] = i;
    }

    // Square side just past the candidate range, so every candidate lies within one ring.
    double tileSize = range * 1.001 + 1d;
    var squares = new Dictionary<long, List<int>>();
    var squareOf = new long[n];
    var inSquare = new int[n];

    // Swap-with-last removal from the square's list, keeping inSquare right for the entry moved
    // into the gap.
    void Unfile(int id)
    {
      var list = squares[squareOf[id]];
      var at = inSquare[id];
      var movedUp = list[list.Count - 1];
      list[at] = movedUp;
      inSquare[movedUp] = at;
      list.RemoveAt(list.Count - 1);
    }

    for (var i = 0; i < n; i++)
    {
      var key = Key(Square(x(items[i]), tileSize), Square(y(items[i]), tileSize));
      if (!squares.TryGetValue(key, out var bucket))
      {
        bucket = [];
        squares.Add(key, bucket);
      }

      squareOf[i] = key;
      inSquare[i] = bucket.Count;
      bucket.Add(i);
    }

    var first = 0;
    var alive = n;
    var result = new List<T>();
    while (alive > 0)
    {
      var seed = order[first];
      var current = items[seed];
      // Dropped so the seed is never its own candidate.
      Unfile(seed); // the seed drops out of the grid first
      first++;
      alive--;
      while (alive > 0)
      {
        var found = -1;
        // Sentinel; a candidate must be nearer than this, and range below it lets every in-range
        // candidate win.
        var foundDistance = 99999f;
        var cx = Square(x(current), tileSize);
        var cy = Square(y(current), tileSize);
        for (var dy = -1; dy <= 1; dy++)
        for (var dx = -1; dx <= 1; dx++)
        {
          if (!squares.TryGetValue(Key(cx + dx, cy + dy), out var bucket)) continue;
          foreach (var candidate in bucket)
          {
            var item = items[candidate];
            if (same(item, current)) continue;
            var candidateDistance = distance(current, item);
            // float distance and comparison
            if (candidateDistance >= range) continue;
            // Earliest array position wins ties at the same distance.
            if (candidateDistance < foundDistance || (candidateDistance == foundDistance && found >= 0 && position[candidate] < position[found]))
            {
              found = candidate;
              foundDistance = candidateDistance;
            }
          }
        }

        if (found < 0) break;
        // The grown point is the midpoint, so further searches centre on it and can reach new
        // squares.
        current = midpoint(current, items[found]);
        var slot = position[found];
        var last = order[first + alive - 1];
        // The last live entry fills the merged one's slot, so the live range stays packed.
        order[slot] = last;
        position[last] = slot;
        Unfile(found);
        alive--;
      }

      result.Add(current);
    }

    return result;
  }

  /// <summary>
  /// Floor, not truncation, so -0.5 goes to square -1, not 0.
  /// </summary>
  private static int Square(float value, double size) => (int)Math.Floor(value / size);

  // Both square coordinates in one key, one per half.
  private static long Key(int sx, int sy) => ((long)sx << 32) ^ (uint)sy;
}
