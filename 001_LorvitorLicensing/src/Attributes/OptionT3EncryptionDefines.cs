namespace Lorvitor.Licensing.Attributes
{
    /// <summary>
    /// Option defines for lorvitor.encryption
    /// </summary>
    public static class OptionT3EncryptionDefines
    {
        /// <summary>
        ///     Gets the lower bound of the range
        /// </summary>
        public const int From = 1000;

        /// <summary>
        /// The ids run in sequence from From, and To must stay equal to the last one so the range
        /// covers all of them.
        /// </summary>
        public const int WM = From;

        public const int Unallocated1 = WM + 1;

        public const int Unallocated2 = WM + 2;

        public const int Unallocated3 = WM + 3;

        public const int Unallocated4 = WM + 4;

        public const int Unallocated5 = WM + 5;

        public const int Unallocated6 = WM + 6;

        public const int Unallocated7 = WM + 7;

        public const int Unallocated8 = WM + 8;

        public const int Unallocated9 = WM + 9;

        /// <summary>
        ///     Gets the upper bound of the range
        /// </summary>
        public const int To = Unallocated9;

        /// <summary>
        ///     Gets an array of options that are in this namespace
        /// </summary>
        public static int[] Options
        {
            get
            {
                // A new array is built on every call, so callers cannot change the shared list.
                return new int[]
                {
                    WM,
                    Unallocated1,
                    Unallocated2,
                    Unallocated3,
                    Unallocated4,
                    Unallocated5,
                    Unallocated6,
                    Unallocated7,
                    Unallocated8,
                    Unallocated9
                };
            }
        }
    }
}
