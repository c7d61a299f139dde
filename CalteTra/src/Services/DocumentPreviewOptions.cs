/*
 * Holds the document preview settings: whether previews are enabled, where LibreOffice is found or
 * downloaded from, and limits on conversion time, file size, concurrency and cache retention.
 * SectionName gives the configuration section name for these settings. Each property wraps a
 * private field whose initializer supplies the default. Setters accept any value, including zero,
 * negatives and null, because nothing here validates them.
 */
namespace CalteTra.Services
{
    public sealed class DocumentPreviewOptions
    {
        public const string SectionName = "DocumentPreview";
        public const string DefaultLibreOfficeDownloadUrl = "https://files.example/download/LibreOffice_26.8.3_Win_x86-64.msi";
        /// <summary>
        /// The only setting without an initializer, so it starts at 0.
        /// </summary>
        private int _cacheRetentionDays;
        private bool _enabled = true;
        /// <summary>
        /// An empty path is the default when none is configured.
        /// </summary>
        private string _libreOfficePath = string.Empty;
        /// <summary>
        /// Resolved through ResourceLookup.GetString each time an instance is built, not taken from
        /// DefaultLibreOfficeDownloadUrl.
        /// </summary>
        private string _libreOfficeDownloadUrl = ResourceLookup.GetString(968277216);
        /// <summary>
        /// The defaults are 120 seconds per conversion, 200 MB per file and 5 concurrent
        /// conversions.
        /// </summary>
        private int _conversionTimeoutSeconds = 120;
        private int _maxFileSizeMb = 200;
        private int _maxConcurrentConversions = 5;

        /// <summary>
        /// Empty because every default comes from the field initializers above.
        /// </summary>
        public DocumentPreviewOptions()
        {
        }

        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        public string LibreOfficePath
        {
            get
            {
                return _libreOfficePath;
            }
            set
            {
                _libreOfficePath = value;
            }
        }

        public string LibreOfficeDownloadUrl
        {
            get
            {
                return _libreOfficeDownloadUrl;
            }
            set
            {
                _libreOfficeDownloadUrl = value;
            }
        }

        public int ConversionTimeoutSeconds
        {
            get
            {
                return _conversionTimeoutSeconds;
            }
            set
            {
                _conversionTimeoutSeconds = value;
            }
        }

        public int MaxFileSizeMb
        {
            get
            {
                return _maxFileSizeMb;
            }
            set
            {
                _maxFileSizeMb = value;
            }
        }

        public int MaxConcurrentConversions
        {
            get
            {
                return _maxConcurrentConversions;
            }
            set
            {
                _maxConcurrentConversions = value;
            }
        }

        public int CacheRetentionDays
        {
            get
            {
                return _cacheRetentionDays;
            }
            set
            {
                _cacheRetentionDays = value;
            }
        }
    }
}
