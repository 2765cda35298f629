/*
 * A plain data holder for a named option with an activation flag and an optional expiry. Only Name
 * and Id can change after construction, and Id starts at 0.
 */
using System;
using System.Runtime.CompilerServices;

namespace Lorvitor.Licensing
{
  public class Feature
  {
    public string Name { get; set; }

    public int Id { get; set; }

    public bool Activated { get; private set; }

    public DateTime? Expires { get; private set; }

    public Feature(string name, bool activated, DateTime? expires)
    {
      Name = name;
      Activated = activated;
      Expires = expires;
    }
  }
}
