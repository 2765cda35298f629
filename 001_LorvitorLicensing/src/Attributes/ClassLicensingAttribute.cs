using System;

namespace Lorvitor.Licensing.Attributes
{
    /// <summary>
    ///     Represents the licensing attribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ClassLicensingAttribute : Attribute
    {
        /// <summary>
        ///     Gets a value representing the unique identifier of this type
        /// </summary>
        public string Uid { get; private set; }

        /// <summary>
        ///     Gets a value representing available options for this type
        /// </summary>
        public int[] Options { get; private set; }

        /// <summary>
        ///     Constructs the class
        /// </summary>
        /// <param name="uid">Unique identifier of the class</param>
        /// <param name="defines">The licensing option defines</param>
        public ClassLicensingAttribute(string uid, params LicenseOption[] defines)
        {
            Uid = uid;
            Options = new int[defines.Length];
            for (var i = 0; i < defines.Length; i++)
            {
                // Each enum member is stored as its underlying integer value.
                Options[i] = Convert.ToInt32(defines[i]);
            }
        }
    }
}
