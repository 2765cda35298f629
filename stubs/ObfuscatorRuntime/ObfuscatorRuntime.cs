// Stand-in for the obfuscator's runtime that the launcher's hidden strings go through. It decodes
// nothing and holds no text of the original: GetString gives back an empty text, and the Mix
// functions give back their last argument folded with ThreadCounter and KeyMaterial, which is 0
// whenever the caller has set ThreadCounter to that argument ^ KeyMaterial, as the launcher does.
namespace Mixing
{
    public static class BitMixer
    {
        public static readonly int KeyMaterial = Environment.ProcessId;

        [ThreadStatic] public static int ThreadCounter;

        public static int MixWords(int a, int b, int c, int d) => d ^ ThreadCounter ^ KeyMaterial;

        public static int MixSignedWords(int a, int b, int c, int d) => d ^ ThreadCounter ^ KeyMaterial;

        public static int MixWordsSecondary(int a, int b, int c, int d) => d ^ ThreadCounter ^ KeyMaterial;
    }
}

namespace SecureStrings
{
    public static class StringDecryptor
    {
        public static string GetString(int key, int salt) => string.Empty;
    }
}
