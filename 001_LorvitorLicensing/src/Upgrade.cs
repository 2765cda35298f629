#region

using Lorvitor.ComponentModel;
using BraneRix.Cryptography;
using System;

#endregion

namespace Lorvitor.Licensing
{
    /// <summary>
    /// Represents an upgrade of a <see cref="LicenseData"/> with encrypted <see cref="Content"/>
    /// </summary>
    public class Upgrade: IDbSerializable
    {
        /// <summary>
        /// Gets the encrypted upgrade <see cref="UpgradeInfo"/> of this <see cref="LicenseData"/>
        /// </summary>
        public string Content { get; private set; }

        /// <summary>
        ///     Constructs the class
        /// </summary>
        public Upgrade()
        {
        }

        /// <summary>
        ///     Constructs the class
        /// </summary>
        /// <param name="key">The key to encrypt <see cref="Content"/> with</param>
        /// <param name="hardware">The hardware the option applies to</param>
        /// <param name="optionId">The id of the option</param>
        /// <param name="expirationDate">The expiration date of the upgrade</param>
        public Upgrade(SimpleAsymmetricKey key, string hardware, int optionId, DateTime? expirationDate = null)
        {
            // Only the encrypted form is kept, so the hardware and option cannot be read back
            // without the matching key.
            Content = new UpgradeInfo(hardware, optionId, expirationDate).ToEncrypted(key);
        }

        /// <summary>
        ///     Constructs the class
        /// </summary>
        /// <param name="content">The encrypted content of this <see cref="Upgrade"/></param>
        public Upgrade(string content)
        {
            Content = content;
        }

        DbSchema IDbSerializable.GetSchema()
        {
            var schema = new DbSchema("licensing", "upgrade");
            schema.AddField("content", FieldType.VariableChar, true);
            return schema;
        }

        void IDbSerializable.WriteTo(Record record)
        {
            record["content"] = Content;
        }

        void IDbSerializable.ReadFrom(Record record)
        {
            Content = record["content"].ToString();
        }
    }
}
