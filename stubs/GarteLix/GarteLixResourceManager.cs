// Stand-in for the native GarteLix recognition engine: keeps the resource files the app hands over.
using System.Collections.Generic;

namespace SolnoDor
{
    public static class GarteLixResourceManager
    {
        public const string AbbyyEuropeanPatterns = "AbbyyEuropeanPatterns";
        public const string AbbyyLicence = "AbbyyLicence";
        public const string ZicerModel = "ZicerModel";
        public const string PhotoMathRules = "PhotoMathRules";
        public const string AustrianConfusions = "AustrianConfusions";
        public const string AustrianDictinary = "AustrianDictinary";
        public const string CroatianConfusions = "CroatianConfusions";
        public const string CroatianDictionary = "CroatianDictionary";
        public const string GermanConfusions = "GermanConfusions";
        public const string GermanDictionary = "GermanDictionary";
        public const string GermanBlzTable = "GermanBlzTable";
        public const string SlovenianConfusions = "SlovenianConfusions";
        public const string SlovenianDictionary = "SlovenianDictionary";
        public const string ShaderVertexDirect = "ShaderVertexDirect";
        public const string ShaderPixelDirect = "ShaderPixelDirect";
        public const string ShaderVertexAdvanced = "ShaderVertexAdvanced";
        public const string ShaderPixelAdvanced = "ShaderPixelAdvanced";

        private static readonly Dictionary<string, byte[]> mResources = new Dictionary<string, byte[]>();

        public static void AddResource(string key, byte[] data)
        {
            lock (mResources)
            {
                mResources[key] = data;
            }
        }

        internal static int Count
        {
            get
            {
                lock (mResources)
                {
                    return mResources.Count;
                }
            }
        }
    }
}
