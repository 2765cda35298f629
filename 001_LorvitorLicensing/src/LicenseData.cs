using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Lorvitor.ComponentModel;

namespace Lorvitor.Licensing
{
    /// <summary>
    ///     Main class to access Licensing module library functionality. Maintains and extract information for running
    ///     Lorvitor environment
    /// </summary>
    public class LicenseData: IDbSerializable, IComparable<LicenseData>
    {
        /// <summary>
        ///     The <see cref="HardwareInfo" /> this license is linked to, if any
        /// </summary>
        private HardwareInfo _pc;

        /// <summary>
        ///     The <see cref="Keys" /> of this license
        /// </summary>
        private Keys _keys;

        /// <summary>
        ///     The <see cref="Options" /> of this license
        /// </summary>
        private Options _options;

        /// <summary>
        ///     The <see cref="Versions" /> this license applies to
        /// </summary>
        private Versions _versions;

        /// <summary>
        ///     The expiration date of this license
        /// </summary>
        private DateTime _expirationDate;

        /// <summary>
        ///     The <see cref="LicenseInfo" /> of this license
        /// </summary>
        private LicenseInfo _info;

        /// <summary>
        ///     The <see cref="Identifier" /> of this license
        /// </summary>
        private Identifier _id;

        /// <summary>
        ///     Gets an empty <see cref="LicenseData" />
        /// </summary>
        public static LicenseData Empty => new LicenseData(Identifier.Empty);

        /// <summary>
        ///     Constructs the class
        /// </summary>
        public LicenseData(): this(new Identifier())
        {
        }

        /// <summary>
        ///     The private <see cref="Signature" /> of this licensing scope
        /// </summary>
        private Signature _signature = Licensing.Signature.Empty;

        /// <summary>
        ///     Types will be ignored in the trial license period check.
        /// </summary>
        private readonly List<Type> _ignoreTrialLicenseTypes = new List<Type>()
        {
            typeof(Attributes.ResearchVariantLicense)
        };

        /// <summary>
        ///     Constructs the class using the specified <see cref="Identifier" />
        /// </summary>
        /// <param name="identifier">The <see cref="Identifier" /> to use</param>
        public LicenseData(Identifier identifier)
        {
            // A new license allows no plugins, has no expiry (MaxValue), an unbounded version
            // range and no hardware link, so only the PC and expiry checks can pass.
            Initialize(new AllowedPlugins(false), new Keys(), new Options(), new Versions(), DateTime.MaxValue,
                LicenseInfo.Empty, null, identifier);
        }

        /// <summary>
        ///     Initializes members
        /// </summary>
        /// <param name="allowedPlugins">Selected plugins</param>
        /// <param name="keys">Keys</param>
        /// <param name="options">Options</param>
        /// <param name="versions">Versions</param>
        /// <param name="expirationDate">Expiration date</param>
        /// <param name="licenseInfo">Licensee info</param>
        /// <param name="pc">This <see cref="HardwareInfo" /></param>
        /// <param name="id">License <see cref="Identifier" /></param>
        private void Initialize(AllowedPlugins allowedPlugins, Keys keys, Options options, Versions versions,
            DateTime expirationDate, LicenseInfo licenseInfo, HardwareInfo pc, Identifier id)
        {
            // Initialize replaces every member, so callers must pass fresh collections rather than
            // shared ones.
            Plugins = allowedPlugins;
            _keys = keys;
            _options = options;
            _versions = versions;
            _expirationDate = expirationDate;
            _info = licenseInfo;
            _pc = pc;
            _id = id;
        }

        /// <summary>
        ///     Gets this <see cref="LicenseData" default trial date this be applied to unallocated optioned assemblies/>
        /// </summary>
        public DateTime? TrialExpiration
        {
            // Null means no trial period, in which case ValidateTrialExpirationDate always fails.
            get;
            internal set;
        }

        /// <summary>
        ///     Creates a <see cref="XmlDocument" /> containing this license data
        /// </summary>
        /// <returns>An XmlDocument containing our data</returns>
        public XmlDocument ToXmlDocument()
        {
            return ToXmlDocument(false);
        }

        /// <summary>
        ///     Creates a <see cref="XmlDocument" /> containing this license data enables to export signature in old fashion with
        ///     which
        ///     avoids hashing for same licenses different whitespace, comment or CDATA escapement.
        /// </summary>
        /// <param name="useOldStyleSignature">
        ///     Tells whether to use the old style string representation of the signature in output
        ///     xml
        /// </param>
        /// <returns>An XmlDocument containing our data</returns>
        public XmlDocument ToXmlDocument(bool useOldStyleSignature)
        {
            // The root element must exist before export because ExportSignature appends to
            // DocumentElement, not to content.
            var document = CreateBaseXmlDocument();
            var root = document.CreateElement("license");
            document.AppendChild(root);
            var content = document.CreateElement("content");
            root.AppendChild(content);
            // The signature is placed beside content, not inside it, so content can be hashed on
            // its own.
            ExportTo(document, content, useOldStyleSignature);
            return document;
        }

        /// <summary>
        ///     Gets this license as xml representation
        /// </summary>
        /// <returns>This license data as xml</returns>
        public string ToXml()
        {
            return LicenseWriter.ToString(ToXmlDocument());
        }

        /// <summary>
        ///     Creates a base xml document using Encoding.UT8, the declaration and the PreserveWhitespace set to true
        /// </summary>
        /// <returns>An xml document un which we have licensing data</returns>
        private static XmlDocument CreateBaseXmlDocument()
        {
            // Whitespace is preserved so a reloaded document keeps the exact text the signature
            // was made over.
            var document = new XmlDocument { PreserveWhitespace = true };
            var declaration = document.CreateNode(XmlNodeType.XmlDeclaration, "", "");
            document.AppendChild(declaration);
            return document;
        }

        /// <summary>
        ///     Creates nodes for plugins and keys and appends the signature then makes the necessary changes in documents from
        ///     this object
        /// </summary>
        /// <param name="document">The <see cref="XmlDocument" /> to use as base of modification</param>
        /// <param name="parent">The parent <see cref="XmlElement" /></param>
        /// <param name="toOldStyleSignature">
        ///     In old style string encoding the CDATA escapement wont be used in any case this to
        ///     avoid calculating different hashes for the same license content
        /// </param>
        private void ExportTo(XmlDocument document, XmlElement parent, bool toOldStyleSignature)
        {
            // Export order sets element order in the XML; changing it changes the document text
            // and any hash taken over it.
            ExportGlobals(document, parent);
            Plugins.ExportTo(document, parent);
            _keys.ExportTo(document, parent);
            _options.ExportTo(document, parent);
            // Runs last so the signature is appended after content under the root.
            ExportSignature(document, toOldStyleSignature);
        }

        /// <summary>
        ///     Export scope global values
        /// </summary>
        /// <param name="document">The <see cref="XmlDocument" />  to use as base of modification</param>
        /// <param name="parent">The parent <see cref="XmlElement" /></param>
        private void ExportGlobals(XmlDocument document, XmlElement parent)
        {
            ExportGeneralInfo(document, parent);
            ExportLinkToPc(document, parent);
            ExportVersions(document, parent);
            ExtractExpirationDates(document, parent);
        }

        /// <summary>
        ///     Exports the signature for when writing licensing to xml
        /// </summary>
        /// <param name="document">The document to append signature element for</param>
        /// <param name="useLegacyString">
        ///     Should we use old style signature string representation even if it is in the
        ///     new styled kind
        /// </param>
        private void ExportSignature(XmlDocument document, bool useLegacyString)
        {
            if (!_signature.IsEmpty)
            {
                var signatureElem = document.CreateElement("signature");
                // Without a root element the signature is dropped silently.
                if (document.DocumentElement == null)
                {
                    return;
                }

                document.DocumentElement.AppendChild(signatureElem);
                if (_signature.IsMaster)
                {
                    var masterAttrib = document.CreateAttribute("type");
                    masterAttrib.Value = "master";
                    signatureElem.Attributes.Append(masterAttrib);
                }

                // The CDATA form keeps the legacy string out of any text escaping, so equal
                // licenses serialize identically for hashing.
                if (useLegacyString)
                {
                    // is used for calculating hash of a license
                    var cdata = document.CreateCDataSection(_signature.ToOldStyleString());
                    signatureElem.AppendChild(cdata);
                }
                else
                {
                    var text = document.CreateTextNode(_signature.ToString());
                    signatureElem.AppendChild(text);
                }
            }
        }

        /// <summary>
        ///     Exports general information for when writing licensing to xml
        /// </summary>
        /// <param name="document">The document to append license information for</param>
        /// <param name="parent">The parent element to append license information to</param>
        private void ExportGeneralInfo(XmlDocument document, XmlElement parent)
        {
            // The id is written only when set; LoadGeneralInfo leaves the current id when the
            // element is absent.
            if (_id != null)
            {
                var id = document.CreateElement("id");
                var content = document.CreateTextNode(_id.ToString());
                id.AppendChild(content);
                parent.AppendChild(id);
            }

            // An empty info block is not written at all, and empty fields inside it are skipped.
            if (_info.CompareTo(LicenseInfo.Empty) != 0)
            {
                var license_info = document.CreateElement("info");
                parent.AppendChild(license_info);
                var items = new Dictionary<string, string>();
                if (_info.UserName != string.Empty)
                {
                    items.Add("user-name", _info.UserName);
                }

                if (_info.Company != string.Empty)
                {
                    items.Add("company", _info.Company);
                }

                if (_info.Reference != string.Empty)
                {
                    items.Add("reference", _info.Reference);
                }

                // Each value goes into CDATA so names with markup characters survive the round
                // trip.
                foreach (var node in items.Keys)
                {
                    var prev_item = document.CreateElement(node);
                    license_info.AppendChild(prev_item);
                    var prev_text = document.CreateCDataSection(items[node]);
                    prev_item.AppendChild(prev_text);
                }
            }
        }

        /// <summary>
        ///     Exports this <see cref="HardwareInfo" /> for when writing licensing to xml
        /// </summary>
        /// <param name="document">The document to append PC information for</param>
        /// <param name="parent">The parent element in which we hold PC Information</param>
        private void ExportLinkToPc(XmlDocument document, XmlElement parent)
        {
            if (_pc != null)
            {
                _pc.ExportTo(document, parent);
            }
        }

        /// <summary>
        ///     Extracts expiration dates for when writing licensing to xml
        /// </summary>
        /// <param name="document">The document to append expiration information for</param>
        /// <param name="parent">The parent element in which we hold expiration information</param>
        private void ExtractExpirationDates(XmlDocument document, XmlElement parent)
        {
            // MaxValue means "never expires" and produces no expiration element.
            if (_expirationDate < DateTime.MaxValue)
            {
                var expiration = document.CreateElement("expiration");
                parent.AppendChild(expiration);
                var on = document.CreateAttribute("date");
                expiration.Attributes.Append(on);
                // Written as yyyy-MM-dd; the time of day is lost, so a reloaded license expires at
                // midnight starting that day.
                on.Value = _expirationDate.ToString("yyyy-MM-dd");
            }
        }

        /// <summary>
        ///     Exports version information for when writing licensing to xml
        /// </summary>
        /// <param name="document">The document to append version information for</param>
        /// <param name="parent">The parent element to hold version information</param>
        private void ExportVersions(XmlDocument document, XmlElement parent)
        {
            if (!_versions.IsEmpty)
            {
                var versions = document.CreateElement("versions");
                parent.AppendChild(versions);
                if (_versions.From != _versions.Empty)
                {
                    var attr_from = document.CreateAttribute("from");
                    attr_from.Value = _versions.From.ToString();
                    versions.Attributes.Append(attr_from);
                }

                if (_versions.UpTo != _versions.Empty)
                {
                    var attr_up_to = document.CreateAttribute("upto");
                    attr_up_to.Value = _versions.UpTo.ToString();
                    versions.Attributes.Append(attr_up_to);
                }
            }
        }

        /// <summary>
        ///     Gets the <see cref="Identifier" />
        /// </summary>
        public string ID => _id.ToString();

        /// <summary>
        ///     Gets the <see cref="LicenseInfo" />
        /// </summary>
        public LicenseInfo Info => _info;

        /// <summary>
        ///     Gets or sets the expiration date of this licensing
        /// </summary>
        public DateTime ExpirationDate
        {
            get => _expirationDate;
            set => _expirationDate = value;
        }

        /// <summary>
        ///     Loads an <see cref="XmlDocument" /> as licensing document
        /// </summary>
        /// <param name="document">The <see cref="XmlDocument" /> to load</param>
        public void Load(XmlDocument document)
        {
            // Throws if the document has no root; a missing content node goes on as null into the
            // loaders.
            var content = document.DocumentElement.SelectSingleNode("content");
            LoadGlobals(content);
            _keys.LoadFrom(content);
            Plugins.LoadFrom(content);
            _options.LoadFrom(content);
            // A missing signature node is still passed to the Signature constructor.
            LoadSignature(document);
        }

        /// <summary>
        ///     Loads signature from a given document
        /// </summary>
        /// <param name="document">The document to load the license from</param>
        private void LoadSignature(XmlDocument document)
        {
            _signature = new Signature(document.DocumentElement.SelectSingleNode($"{"signature"}"));
        }

        /// <summary>
        ///     Tries to load global values from a given <see cref="XmlNode" />
        /// </summary>
        /// <param name="root">A <see cref="XmlNode" /> to extract global values from</param>
        private void LoadGlobals(XmlNode root)
        {
            LoadGeneralInfo(root);
            LoadVersionInfo(root);
            LoadExpirationInfo(root);
            _pc = HardwareInfo.LoadFrom(root);
        }

        /// <summary>
        ///     Tries to load general license info from an <see cref="XmlNode" />
        /// </summary>
        /// <param name="root">The XmlNode to extract general information from</param>
        private void LoadGeneralInfo(XmlNode root)
        {
            var identifier = root.SelectSingleNode($"{"id"}/text()");
            if (identifier != null)
            {
                _id = Identifier.ParseFrom(identifier.Value);
            }

            // Info is reset first so fields absent from the XML do not keep earlier values.
            _info = LicenseInfo.Empty;
            var info = root.SelectSingleNode("info");

            if (info != null)
            {
                var userName = info.SelectSingleNode($"{"user-name"}/text()");
                if (userName != null)
                {
                    _info.UserName = userName.Value;
                }

                var company = info.SelectSingleNode($"{"company"}/text()");
                if (company != null)
                {
                    _info.Company = company.Value;
                }

                var reference = info.SelectSingleNode($"{"reference"}/text()");
                if (reference != null)
                {
                    _info.Reference = reference.Value;
                }
            }
        }

        /// <summary>
        ///     Tries to load information about expiration dates from a given xml node
        /// </summary>
        /// <param name="root">The xml node to check for expiration information</param>
        private void LoadExpirationInfo(XmlNode root)
        {
            var attribute = root.SelectSingleNode($"{"expiration"}/@{"date"}");
            if (attribute != null)
            {
                try
                {
                    // Files normally hold yyyy-MM-dd; the fallback reads the ToBinary integer form
                    // that the database record uses, e.g. "5249…" ticks text.
                    _expirationDate = DateTime.ParseExact(attribute.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // A value that is neither form throws here, out of Load.
                    _expirationDate = DateTime.FromBinary(Convert.ToInt64(attribute.Value));
                }
            }
        }

        /// <summary>
        ///     Tries to load version information from an <see cref="XmlNode" />
        /// </summary>
        /// <param name="root">XmlNode to extract version information from</param>
        private void LoadVersionInfo(XmlNode root)
        {
            var from = root.SelectSingleNode(CreateVersionQueryFrom("from"));

            if (from != null)
            {
                // Only bounds present in XML are set; absent bounds keep whatever _versions
                // already held.
                _versions.From = new Version(from.Value);
            }

            var upTo = root.SelectSingleNode(CreateVersionQueryFrom("upto"));

            if (upTo != null)
            {
                _versions.UpTo = new Version(upTo.Value);
            }
        }

        /// <summary>
        ///     Create an xml validating query string for extracting "from" or "upto" version information from an
        ///     <see cref="XmlNode" />
        /// </summary>
        /// <param name="FromAttribute">The xml attribute to use ("from" or "upto")</param>
        /// <returns>Returns a verified xml selecting string</returns>
        private string CreateVersionQueryFrom(string FromAttribute)
        {
            return $"{"versions"}/@{FromAttribute}";
        }

        /// <summary>
        ///     Checks whether the current <see cref="LicenseData" actually has a <see cref="HardwareInfo" /> instance that
        ///     matches the current computer/>
        /// </summary>
        private bool IsLinkedToThisPc
        {
            get
            {
                bool matches;
                if (_pc == null)
                {
                    return false;
                }

                // The shared hardware instance is locked so concurrent license checks do not run
                // Matches at the same time.
                lock (ThisPC.Instance)
                {
                    matches = ThisPC.Instance.Matches(_pc);
                }

                return matches;
            }
        }

        /// <summary>
        ///     Reads value of a key in the <see cref="LicenseData" />
        /// </summary>
        /// <param name="uid">The unique uidentifier to read the value for</param>
        /// <returns>Returns a single string value if key exists otherwise null</returns>
        public string ReadKeyValue(string uid)
        {
            string value = null;
            // Returns null rather than throwing for an unknown uid.
            if (_keys.Contains(uid))
            {
                value = _keys[uid].Value;
            }

            return value;
        }

        /// <summary>
        ///     Gets or sets the <see cref="Versions" default this license applies to all versions of assemblies that encrypted for
        ///     it/>
        /// </summary>
        public Versions Versions
        {
            get => _versions;
            set => _versions = value;
        }

        /// <summary>
        ///     Gets or sets the <see cref="Signature" />
        /// </summary>
        public Signature Signature
        {
            get => _signature;
            set => _signature = value;
        }

        /// <summary>
        ///     Gets or sets the <see cref="Plugins" />
        /// </summary>
        public AllowedPlugins Plugins
        {
            get;
            set;
        }

        /// <summary>
        ///     Gets the <see cref="Keys" />
        /// </summary>
        public Keys Keys => _keys;

        /// <summary>
        ///     Gets the <see cref="Options" />
        /// </summary>
        public Options Options => _options;

        /// <summary>
        ///     Checks whether current <see cref="LicenseData" is assembly validated or not/>
        /// </summary>
        /// <param name="type">The assembly under test</param>
        /// <returns>Returns true if valid otherwise false</returns>
        private bool InternallyValidated(Type type)
        {
            // An empty range skips the version check entirely.
            var validated = _versions.IsEmpty;

            if (!validated)
            {
                validated = ValidateVersion(type);
            }

            if (validated)
            {
                validated = ValidatePCLink();
            }

            if (validated)
            {
                // Order: runner attribute, then licensed plugins, then trial; the trial fallback
                // never applies to types in _ignoreTrialLicenseTypes.
                validated = ValidateRunnerLicense(type);
                if (!validated)
                {
                    validated = Plugins.Validate(type);
                    if (!validated && !_ignoreTrialLicenseTypes.Contains(type))
                    {
                        validated = ValidateTrialExpirationDate();
                    }
                }
            }

            if (validated)
            {
                // The overall expiry is checked last and overrides every earlier success, trial
                // included.
                validated = ValidateExpirationDate();
            }

            return validated;
        }

        /// <summary>
        ///     Validates the current type, that it's a runner license
        /// </summary>
        /// <param name="type">The assembly to validate</param>
        /// <returns>Returns true if there is a Runner license</returns>
        private static bool ValidateRunnerLicense(Type type)
        {
            return type.GetCustomAttributes(typeof(Attributes.RunnerLicensingAttribute), false).Length > 0;
        }

        /// <summary>
        ///     Checks whether the specified <see cref="Type" /> is validated by this license or not
        /// </summary>
        /// <param name="type">The type to evaluate</param>
        /// <returns>Returns true if the type is valid, otherwise false</returns>
        internal bool Validates(Type type)
        {
            return InternallyValidated(type);
        }

        /// <summary>
        ///     Validates whether a given <see cref="IPlugin" is stored in this license file and it is valid or not/>
        /// </summary>
        /// <param name="plugin">The plugin to verify</param>
        /// <returns>Returns true if the plugin is valid, otherwise false</returns>
        internal bool Validates(IPlugin plugin)
        {
            return InternallyValidated(plugin.GetType());
        }

        /// <summary>
        ///     Checks if the specified <see cref="Type" has compatible versions within this license/>
        /// </summary>
        /// <param name="type">The type to validate its version</param>
        /// <returns>Returns true if it is a valid type, otherwise false</returns>
        public bool ValidateVersion(Type type)
        {
            // Versions are checked against the containing assembly's version, not the type.
            return ValidateVersion(System.Reflection.Assembly.GetAssembly(type).GetName().Version);
        }

        /// <summary>
        ///     Validates the specified <see cref="Version" in this licensing/>
        /// </summary>
        /// <param name="version">The version</param>
        /// <returns>Returns true if it is a valid version, otherwise false</returns>
        public bool ValidateVersion(Version version)
        {
            return _versions.Validate(version);
        }

        /// <summary>
        ///     Validates if the expiration date has reached or not
        /// </summary>
        /// <returns>Returns true if not expired, otherwise false</returns>
        public bool ValidateExpirationDate()
        {
            // Compares local time; MaxValue can never be reached.
            return DateTime.Now < _expirationDate;
        }

        /// <summary>
        /// Validates if the trial period has expired or not
        /// </summary>
        /// <returns>Returns true if the trial date has not expired, otherwise false</returns>
        public bool ValidateTrialExpirationDate()
        {
            if (TrialExpiration.HasValue)
            {
                return DateTime.Now < TrialExpiration.Value;
            }

            return false;
        }

        /// <summary>
        ///     Validates whether the actual <see cref="ThisPC" the actual>/> matches this
        ///     <see cref="HardwareInfo" />
        /// </summary>
        /// <returns>Returns true if licensing is not linked or matches computer, otherwise false</returns>
        public bool ValidatePCLink()
        {
            // An unlinked license is valid on any machine.
            return _pc == null || IsLinkedToThisPc;
        }

        /// <summary>
        ///     Applies specified optionId
        /// </summary>
        /// <param name="optionId">The option to apply</param>
        /// <param name="expires">Expiry date of the option if specified</param>
        public void ApplyOption(int optionId, DateTime? expires = null)
        {
            // An unknown option id is ignored silently.
            var option = _options[optionId];

            if (option != null)
            {
                option.Activated = true;
                option.Expires = expires;
                // Plugins and keys are granted permanently on this object; the option's expiry is
                // stored but not enforced here.
                foreach (var plugin in option.Plugins)
                {
                    Plugins.Enable(plugin);
                }

                foreach (var key in option.Keys)
                {
                    // Adding a key that already exists follows Keys.Add semantics.
                    _keys.Add(key.UID, key.Value);
                }
            }
        }

        DbSchema IDbSerializable.GetSchema()
        {
            var schema = new DbSchema("licensing", "license");
            schema.AddField("created_at", FieldType.Integer64);
            schema.AddField("identifier", FieldType.VariableChar, true);
            schema.AddField("user_name", FieldType.VariableChar);
            schema.AddField("company", FieldType.VariableChar);
            schema.AddField("reference", FieldType.VariableChar);
            schema.AddField("mac_address", FieldType.VariableChar);
            schema.AddField("cpu_id", FieldType.VariableChar);
            schema.AddField("harddrive_serial", FieldType.VariableChar);
            schema.AddField("version_from", FieldType.VariableChar);
            schema.AddField("version_upto", FieldType.VariableChar);
            schema.AddField("expiration_date", FieldType.VariableChar);
            schema.AddField("allow_all_assemblies", FieldType.Boolean);
            schema.AddField("signature_content", FieldType.VariableChar);
            schema.AddField("signature_is_master", FieldType.Boolean);
            schema.HasMany<AllowedPlugin>();
            schema.HasMany<Key>();
            schema.HasMany<Option>();
            schema.HasMany<PluginProperty>();
            return schema;
        }

        void IDbSerializable.WriteTo(Record record)
        {
            // created_at is set anew on every write, so it holds the save time, not the issue
            // time.
            record["created_at"] = DateTime.Now.Ticks;
            if (_id != null)
            {
                record["identifier"] = _id.ToString();
            }

            record["user_name"] = _info.UserName;
            record["company"] = _info.Company;
            record["reference"] = _info.Reference;

            if (_pc != null)
            {
                record["mac_address"] = _pc.MacAddresses;
                record["cpu_id"] = _pc.CpuId;
                record["harddrive_serial"] = _pc.HardDriveSerial;
            }

            if (!_versions.IsEmpty)
            {
                if (_versions.From != _versions.Empty)
                {
                    record["version_from"] = _versions.From.ToString();
                }

                if (_versions.UpTo != _versions.Empty)
                {
                    record["version_upto"] = _versions.UpTo.ToString();
                }
            }

            if (_expirationDate < DateTime.MaxValue)
            {
                // Stored as ToBinary text, which keeps ticks and DateTimeKind;
                // LoadExpirationInfo's fallback reads this form.
                record["expiration_date"] = _expirationDate.ToBinary().ToString();
            }

            record["allow_all_assemblies"] = Plugins.AllAllowed;
            if (Plugins.Count > 0)
            {
                record.WriteMany(Plugins);
            }

            if (_keys.Count > 0)
            {
                record.WriteMany(_keys);
            }

            if (_options.Count > 0)
            {
                record.WriteMany(_options);
            }

            if (!_signature.IsEmpty)
            {
                record["signature_content"] = _signature.ToString();
                record["signature_is_master"] = _signature.IsMaster;
            }
        }

        void IDbSerializable.ReadFrom(Record record)
        {
            // Unlike Load, every member is rebuilt from the record, so no earlier state survives.
            _info = LicenseInfo.Empty;
            _id = Identifier.ParseFrom(record["identifier"].ToString());

            _info.UserName = record["user_name"].ToString();
            _info.Company = record["company"].ToString();
            _info.Reference = record["reference"].ToString();

            _versions = new Versions();
            var fromVersion = record["version_from"].ToString();
            if (fromVersion != string.Empty)
            {
                _versions.From = new Version(fromVersion);
            }

            var uptoVersion = record["version_upto"].ToString();
            if (uptoVersion != string.Empty)
            {
                _versions.UpTo = new Version(uptoVersion);
            }

            var expirationDate = record["expiration_date"].ToString();
            _expirationDate = expirationDate == string.Empty
                ? DateTime.MaxValue
                : DateTime.FromBinary(Convert.ToInt64(expirationDate));

            var macAddress = record["mac_address"].ToString();
            // The hardware link is restored only when a MAC address was stored; otherwise _pc
            // keeps its previous value.
            if (macAddress != string.Empty)
            {
                var cpuId = record["cpu_id"].ToString();
                var hardDriveSerial = record["harddrive_serial"].ToString();
                _pc = new HardwareInfo(cpuId, hardDriveSerial, MacAddresses.FromString(macAddress));
            }

            var allowAllAssemblies = record.Boolean("allow_all_assemblies");

            // When all assemblies are allowed, child plugin rows are not read.
            Plugins = allowAllAssemblies
                ? new AllowedPlugins(true)
                : new AllowedPlugins(record.ChildRecordsAsObjects<AllowedPlugin>());
            _keys = new Keys(record.ChildRecordsAsObjects<Key>());
            _options = new Options(record.ChildRecordsAsObjects<Option>());

            var signatureContent = record["signature_content"].ToString();

            // An empty stored signature resets to Signature.Empty.
            if (signatureContent == string.Empty)
            {
                _signature = Licensing.Signature.Empty;
                return;
            }

            var content = Licensing.Signature.FromString(signatureContent);
            var isMaster = record.Boolean("signature_is_master");
            _signature = new Signature(content, isMaster);
        }

        /// <summary>
        ///     Compares this license with another <see cref="LicenseData" />
        /// </summary>
        /// <param name="other">The license to compare with</param>
        /// <returns>Returns zero if both licenses are equal</returns>
        public int CompareTo(LicenseData other)
        {
            // Throws if other is null. Fields are compared in a fixed order; the first difference
            // decides.
            var retValue = Info.CompareTo(other.Info);
            if (retValue != 0)
            {
                return retValue;
            }

            retValue = Plugins.CompareTo(other.Plugins);
            if (retValue != 0)
            {
                return retValue;
            }

            retValue = Keys.CompareTo(other.Keys);
            if (retValue != 0)
            {
                return retValue;
            }

            retValue = Options.CompareTo(other.Options);
            if (retValue != 0)
            {
                return retValue;
            }

            retValue = Versions.From.CompareTo(other.Versions.From);
            if (retValue != 0)
            {
                return retValue;
            }

            retValue = Versions.UpTo.CompareTo(other.Versions.UpTo);
            if (retValue != 0)
            {
                return retValue;
            }

            // Dates are compared as culture-dependent short date text, so time of day is ignored
            // and ordering is lexical, not chronological.
            retValue = string.Compare(ExpirationDate.ToShortDateString(), other.ExpirationDate.ToShortDateString(),
                StringComparison.Ordinal);
            if (retValue != 0)
            {
                return retValue;
            }

            retValue = ID.CompareTo(other.ID);
            if (retValue != 0)
            {
                return retValue;
            }

            retValue = Signature.CompareTo(other.Signature);
            return retValue;
        }
    }
}
