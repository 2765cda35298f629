// A plugin's property is an assembly property under the name its callers use.
global using PluginProperty = Lorvitor.Licensing.AssemblyProperty;
