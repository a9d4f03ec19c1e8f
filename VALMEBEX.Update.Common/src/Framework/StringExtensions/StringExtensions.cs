namespace VALMEBEX.Update.Common.Framework.StringExtensions
{
    /// <summary>
    /// Holds the string extension methods; none is called in this project yet.
    /// </summary>
    public static class StringExtensions
    {
    }
}
