namespace ShorterLoading
{
}
