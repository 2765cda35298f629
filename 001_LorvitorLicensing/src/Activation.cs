/*
 * Defines an immutable record that wraps a single key string, with value-based equality.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;



#pragma warning disable CS8618

namespace Lorvitor.Licensing
{
	public sealed record Activation(string Key);
}
