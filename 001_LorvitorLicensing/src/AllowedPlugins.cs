/*
 * Keeps the set of plugins a license allows, either as a list or as an allow-all flag that
 * overrides the list. Validate and Enabled answer whether a type or plugin ID is covered. Enable
 * and EnableAll change the set, and ExportTo and LoadFrom move it to and from a "plugins" XML
 * element. ExportTo writes either the flag or the list, so exported XML never holds both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Lorvitor.Licensing.Attributes;

namespace Lorvitor.Licensing
{
  public class AllowedPlugins : IEnumerable<AllowedPlugin>, IComparable<AllowedPlugins>
  {
    private readonly List<AllowedPlugin> _plugins;

    public AllowedPlugins(bool allowAll = false)
    {
      AllAllowed = allowAll;
      _plugins = new List<AllowedPlugin>();
    }

    /// <summary>
    /// Copies the sequence into a new list; AllAllowed stays false here.
    /// </summary>
    public AllowedPlugins(IEnumerable<AllowedPlugin> plugins)
    {
      _plugins = new List<AllowedPlugin>(plugins);
    }

    public bool AllAllowed { get; private set; }

    public int Count => _plugins.Count;

    /// <summary>
    /// Returns true when everything is allowed and false for an empty list. Otherwise it returns
    /// true only if an attribute declared directly on the type carries a Uid that is an enabled
    /// plugin ID; inherited attributes are not searched.
    /// </summary>
    public bool Validate(System.Type type)
    {
      if (AllAllowed)
      {
        return true;
      }

      if (_plugins.Count == 0)
      {
        return false;
      }

      // ClassLicensingAttribute Uids are tried first, then OptionRangeAttribute Uids; one match of
      // either kind is enough.
      var covered = type.GetCustomAttributes(typeof(ClassLicensingAttribute), false);

      if (covered.Length > 0)
      {
        if (covered.Cast<ClassLicensingAttribute>().Any(attribute => Enabled(attribute.Uid)))
        {
          return true;
        }
      }

      var covered2 = type.GetCustomAttributes(typeof(OptionRangeAttribute), false);

      if (covered2.Length > 0)
      {
        if (covered2.Cast<OptionRangeAttribute>().Any(attribute => Enabled(attribute.Uid)))
        {
          return true;
        }
      }

      return false;
    }

    public IEnumerator<AllowedPlugin> GetEnumerator()
    {
      return _plugins.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return _plugins.GetEnumerator();
    }

    /// <summary>
    /// Duplicate IDs are ignored, so the first plugin added with a given ID stays.
    /// </summary>
    public void Enable(AllowedPlugin plugin)
    {
      if (_plugins.Find(match => match.ID == plugin.ID) == null)
      {
        _plugins.Add(plugin);
      }
    }

    internal bool Enabled(string pluginId)
    {
      if (AllAllowed)
      {
        return true;
      }

      return _plugins.Find(match => match.ID == pluginId) != null;
    }

    /// <summary>
    /// Always appends a "plugins" element, even when it ends up empty. With allow-all it writes
    /// only the attribute, with the text "True", and no plugin children.
    /// </summary>
    internal void ExportTo(XmlDocument document, XmlElement parent)
    {
      var pluginsNode = document.CreateElement("plugins");
      parent.AppendChild(pluginsNode);

      if (AllAllowed)
      {
        var attr1 = document.CreateAttribute("allow-all");
        attr1.Value = true.ToString();
        pluginsNode.Attributes.Append(attr1);
        return;
      }

      if (_plugins.Count <= 0)
      {
        return;
      }

      foreach (var plugin in _plugins)
      {
        var node = document.CreateElement("plugin");
        var attr1 = document.CreateAttribute("id");
        attr1.Value = plugin.ID;
        node.Attributes.Append(attr1);
        var attr2 = document.CreateAttribute("name");
        attr2.Value = plugin.Name;
        node.Attributes.Append(attr2);

        // A plugin with no properties gets no "properties" element at all.
        if (plugin.Properties.Length > 0)
        {
          var propertiesNode = document.CreateElement("properties");

          foreach (var property in plugin.Properties)
          {
            var propertyNode = document.CreateElement("property");
            var propertyNodeAttr1 = document.CreateAttribute("name");
            propertyNodeAttr1.Value = property.Name;
            var propertyNodeAttr2 = document.CreateAttribute("value");
            propertyNodeAttr2.Value = property.Value;

            propertyNode.Attributes.Append(propertyNodeAttr1);
            propertyNode.Attributes.Append(propertyNodeAttr2);

            propertiesNode.AppendChild(propertyNode);
          }

          node.AppendChild(propertiesNode);
        }

        pluginsNode.AppendChild(node);
      }
    }

    /// <summary>
    /// Adds to whatever is already held. When allow-all reads as true, the plugin elements are
    /// skipped.
    /// </summary>
    internal void LoadFrom(XmlNode root)
    {
      if (LoadAllAllowed(root))
      {
        return;
      }

      LoadPlugins(root);
    }

    /// <summary>
    /// Only the first "plugins" element is checked. A missing attribute leaves AllAllowed false,
    /// and Convert.ToBoolean accepts the "True" written by ExportTo in any letter case.
    /// </summary>
    private bool LoadAllAllowed(XmlNode root)
    {
      var nodes = root.SelectNodes("./plugins");

      if (nodes.Count == 0)
      {
        return false;
      }

      var allAttribute = nodes[0].Attributes["allow-all"];
      AllAllowed = allAttribute != null && System.Convert.ToBoolean(allAttribute.Value);

      if (AllAllowed)
      {
        return true;
      }

      return false;
    }

    private void LoadPlugins(XmlNode root)
    {
      // Unlike Enable, this adds entries without a duplicate check. A plugin or property element
      // that lacks a required attribute makes the indexer return null, and reading Value then
      // throws.
      var pluginNodes = root.SelectNodes("./plugins/plugin");

      if (pluginNodes != null)
      {
        foreach (XmlNode pluginNode in pluginNodes)
        {
          var id = pluginNode.Attributes["id"].Value;
          var name = pluginNode.Attributes["name"].Value;

          var propertyNodes = pluginNode.SelectNodes("./properties/property");

          var properties = new List<PluginProperty>();

          foreach (XmlNode propertyNode in propertyNodes)
          {
            properties.Add(new PluginProperty(propertyNode.Attributes["name"].Value, propertyNode.Attributes["value"].Value));
          }

          _plugins.Add(new AllowedPlugin(id, name, properties.ToArray()));
        }
      }
    }

    /// <summary>
    /// Compares counts first, then plugins pairwise in list order, so the same plugins in a
    /// different order can compare as unequal. AllAllowed is not compared.
    /// </summary>
    public int CompareTo(AllowedPlugins other)
    {
      var result = _plugins.Count.CompareTo(other._plugins.Count);

      if (result == 0)
      {
        for (var i = 0; i < _plugins.Count; ++i)
        {
          result = _plugins[i].CompareTo(other._plugins[i]);
          if (result != 0)
          {
            break;
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Clearing the list first leaves it empty while the flag overrides it.
    /// </summary>
    public void EnableAll()
    {
      _plugins.Clear();
      AllAllowed = true;
    }
  }
}
