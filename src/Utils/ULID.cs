namespace WellaVik.Utils
{
    public static class ULID
    {
        /// <summary>
        /// Generates a new Universally Unique Lexicographically Sortable Identifier.
        /// More information can be found here: https://github.com/ulid/spec
        /// </summary>
        public static string New()
        {
            // ULIDs are time-ordered, so strings generated later sort after earlier ones. Call New
            // per ID and do not cache the result.
            var ulid = System.Ulid.NewUlid();
            return ulid.ToString();
        }
    }
}
