using System;

namespace Lorvitor.Licensing.Attributes
{
    /// <summary>
    /// Represents a runner license which will allow non encryption assemblies to run
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RunnerLicensingAttribute: Attribute
    {
    }
}
