using System;

namespace Lorvitor.Licensing
{
    /// <summary>
    ///     This class contains information about athe versions that a license is active for
    /// </summary>
    public class Versions
    {
        /// <summary>
        ///  Version that this licensing starts
        /// </summary>
        private Version _from;

        /// <summary>
        /// Version that this licensing is valid up to (lower than specified version)
        /// </summary>
        private Version _upUntil;

        /// <summary>
        ///     Constructs the class
        /// </summary>
        /// <param name="src">Source version to assign to this</param>
        public Versions(Versions src)
        {
            Initialize(src._from, src._upUntil);
        }

        /// <summary>
        ///     Constructs the class
        /// </summary>
        public Versions()
        {
            Initialize(Empty, Empty);
        }

        /// <summary>
        ///     Initializes the class
        /// </summary>
        /// <param name="from">Starting version</param>
        /// <param name="upUntil">Ending version (lower than)</param>
        private void Initialize(Version from, Version upUntil)
        {
            _from = from;
            _upUntil = upUntil;
        }

        /// <summary>
        ///     Gets a value whether this <see cref="Versions"/> object is empty or not (<see cref="Versions.Empty"/>)
        /// </summary>
        public bool IsEmpty => _from.CompareTo(Empty) == 0 && _upUntil.CompareTo(Empty) == 0;

        /// <summary>
        ///     Validates this range of versions with a <paramref name="version"/> that is supplied as a parameter
        /// </summary>
        /// <param name="version">The version to validate this range with</param>
        /// <returns>Returns true if the version lies within the range</returns>
        public bool Validate(Version version)
        {
            return !(_from.CompareTo(Empty) != 0 && _from.CompareTo(version) > 0 ||
                     _upUntil.CompareTo(Empty) != 0 && !(_upUntil.CompareTo(version) > 0));
        }

        /// <summary>
        ///     Gets or sets the beginning version of this
        /// </summary>
        public Version From
        {
            get => _from;
            set => _from = value;
        }

        /// <summary>
        ///     Gets or sets the upto version of this.Strictly lower than compared version if not zero
        /// </summary>
        public Version UpTo
        {
            get => _upUntil;
            set => _upUntil = value;
        }

        /// <summary>
        ///     Gets a nondefined error tolerant empty version
        /// </summary>
        public Version Empty => new Version(0, 0, 0, 0);
    }
}
