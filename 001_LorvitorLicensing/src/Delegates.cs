namespace Lorvitor.Licensing
{
    /// <summary>
    ///     A delegate representing a method that finds plugin properties
    /// </summary>
    /// <param name="ownerId">The owner for the current property. Use <see cref="PluginProperties.GetOwnerId" /></param>
    /// <param name="propertyName">The property name.</param>
    /// <returns>Found plugin property, otherwise null.</returns>
    internal delegate PluginProperty FindPluginPropertyDelegate(string ownerId, string propertyName);

    /// <summary>
    /// A delegate representing a method that finds plugin properties
    /// </summary>
    /// <param name="ownerId">The owner for the current property. Use <see cref="PluginProperties.GetOwnerId" /></param>
    /// <param name="propertyName">The property name.</param>
    /// <returns>Found assembly property, otherwise null.</returns>
    internal delegate AssemblyProperty FindAssemblyPropertyDelegate(string ownerId, string propertyName);

}
