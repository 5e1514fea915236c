/*
 * Holds two embedded licence byte arrays and exposes them through read-only static properties.
 */
namespace certificates
{
    public sealed class MyLicense
    {
        private static readonly sbyte[] BYTES = new sbyte[] { /* LICENSE_FILE_BYTES_PLACEHOLDER */ };
        private static readonly sbyte[] _onePenLicense = new sbyte[] { /* ONE_PEN_LICENSE_FILE_BYTES_PLACEHOLDER */ };

        /// <summary>
        /// Returns the stored array itself, not a copy, so every caller shares the same instance.
        /// </summary>
        public static sbyte[] Bytes
        {
            get { return BYTES; }
        }

        public static sbyte[] OnePenLicense
        {
            get
            {
                return _onePenLicense;
            }
        }

    }
}
