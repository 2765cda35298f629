/*
 * Loads a PEM public key embedded in the assembly and checks that an archive's 64-byte
 * "manifest.sig" entry is a valid ECDSA SHA-256 signature over bytes the caller supplies. The text
 * returned by ReadEmbeddedText is meant as the pem argument of VerifyEntrySignature.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace AssetSync.Bundles;

internal static class PackageVerifier {
	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static string ReadEmbeddedText() {
		var assembly = System.Reflection.Assembly.GetExecutingAssembly();
		var stream = assembly.GetManifestResourceStream("Lorvitor.Updater.publicKey.pem");
		if (stream is null) {
			throw new InvalidDataException("Embedded public key could not be obtained.");
		}

		using (stream)
		using (var reader = new StreamReader(stream)) {
			return reader.ReadToEnd();
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static void VerifyEntrySignature(ZipArchive archive, byte[] data, string pem) {
		var signatureEntry = archive.GetEntry("manifest.sig");
		if (signatureEntry is null) {
			throw new InvalidDataException("Archive has no signature file.");
		}

		// The fixed-field signature format expects exactly two 32-byte values, r and s,
		// concatenated.
		if (signatureEntry.Length != 64) {
			throw new InvalidDataException("Invalid signature length.");
		}

		var signature = new byte[64];
		using (var stream = signatureEntry.Open()) {
			stream.ReadExactly(signature);
		}

		try {
			using var key = ECDsa.Create();
			key.ImportFromPem(pem);
			// VerifyData hashes data with SHA-256 itself, so the signature covers the caller's
			// bytes rather than the archive's entries.
			if (!key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) {
				throw new InvalidDataException("Signature verification failed.");
			}
		} catch (CryptographicException ex) {
			throw new InvalidDataException("Signature verification failed.", ex);
		}
	}
}
