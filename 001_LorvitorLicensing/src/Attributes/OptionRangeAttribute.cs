using System;

namespace Lorvitor.Licensing.Attributes
{
    /// <summary>
    /// Represents an and options class register attribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class OptionRangeAttribute : Attribute
    {
        /// <summary>
        /// Gets the unique global identifier for registering options
        /// </summary>
        public string Uid { get; private set; }

        /// <summary>
        /// Gets the lower bound of the options range
        /// </summary>
        public int From { get; private set; }

        /// <summary>
        /// Gets the upper bound of the options range
        /// </summary>
        public int To { get; private set; }

        /// <summary>
        /// Constructs the class
        /// </summary>
        /// <param name="uid">Registers options under this key.</param>
        /// <param name="from">The lower bound of the range.</param>
        /// <param name="to">The upper bound of the range.</param>
        public OptionRangeAttribute(string uid, int from, int to)
        {
            Uid = uid;
            From = from;
            // Both bounds are stored as given; the attribute does not check that From is not
            // greater than To.
            To = to;
        }
    }
}
