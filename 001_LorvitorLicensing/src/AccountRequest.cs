/*
 * Declares an immutable positional record that carries one account string and compares by value.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;



#pragma warning disable CS8618

namespace Lorvitor.Licensing
{
	public sealed record AccountRequest(string Account);
}
