/*
 * Provides a License with a fixed key string, whose plugin property lookups go through a supplied
 * delegate.
 */
using System.ComponentModel;

namespace Lorvitor.Licensing
{
  internal class BasicLicense : License
  {
    private FindPluginPropertyDelegate _find;

    /// <summary>
    /// The default delegate answers null for every plugin ID and property name.
    /// </summary>
    public BasicLicense() : this((id, name) => null)
    {
    }

    public BasicLicense(FindPluginPropertyDelegate find)
    {
      _find = find;
    }

    public PluginProperty FindPluginProperty(string pluginId, string propertyName)
    {
      return _find(pluginId, propertyName);
    }

    /// <summary>
    /// Holds no resources, so there is nothing to release.
    /// </summary>
    public override void Dispose()
    {
    }

    public override string LicenseKey
    {
      get { return "Basic License Key"; }
    }
  }
}
