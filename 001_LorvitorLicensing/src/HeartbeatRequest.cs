/*
 * Wraps an array of account strings; record equality compares the array reference, not its
 * contents.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;



#pragma warning disable CS8618

namespace Lorvitor.Licensing
{
	public sealed record HeartbeatRequest(string[] Accounts);
}
