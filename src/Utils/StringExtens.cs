namespace UniversalActivator.Utils
{
    public static class StringExtens
    {
        /// <summary>
        /// Returns the last length characters of value, or all of it when it is shorter.
        /// </summary>
        public static string Right(this string value, int length)
        {
            return value.Length <= length ? value : value.Substring(value.Length - length);
        }
    }
}
