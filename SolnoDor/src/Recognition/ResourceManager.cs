/*
 * Copies packaged asset files into byte arrays and registers each one with GarteLixResourceManager
 * under a key. LoadResources walks a fixed list of asset paths; a path with no packaged asset is
 * logged at debug level and skipped, so only the assets actually shipped get registered. The
 * bridge runs LoadResources on its worker thread before initializing the native component, which
 * reads these resources.
 */
using System.IO;
using System.Windows;
using System.Windows.Resources;

namespace SolnoDor.Recognition
{
    public class ResourceManager
    {
        public static void LoadResources()
        {
            // Shared data files first, then a confusions and dictionary pair per country, with an
            // extra table for Germany, then four shader files.
            AddResourceIfExists("Assets/GarteLix/Data/european.dat", GarteLixResourceManager.AbbyyEuropeanPatterns);
            AddResourceIfExists("Assets/GarteLix/Data/license.dat", GarteLixResourceManager.AbbyyLicence);
            AddResourceIfExists("Assets/GarteLix/Data/ocr_model.dat", GarteLixResourceManager.ZicerModel);
            AddResourceIfExists("Assets/GarteLix/Data/rules.dat", GarteLixResourceManager.PhotoMathRules);

            AddResourceIfExists("Assets/GarteLix/Austria/Data/aus_confusions.dat", GarteLixResourceManager.AustrianConfusions);
            AddResourceIfExists("Assets/GarteLix/Austria/Data/aus_dictionary.dat", GarteLixResourceManager.AustrianDictinary);

            AddResourceIfExists("Assets/GarteLix/Croatia/Data/cro_confusions.dat", GarteLixResourceManager.CroatianConfusions);
            AddResourceIfExists("Assets/GarteLix/Croatia/Data/cro_dictionary.dat", GarteLixResourceManager.CroatianDictionary);

            AddResourceIfExists("Assets/GarteLix/Germany/Data/de_confusions.dat", GarteLixResourceManager.GermanConfusions);
            AddResourceIfExists("Assets/GarteLix/Germany/Data/de_dictionary.dat", GarteLixResourceManager.GermanDictionary);
            AddResourceIfExists("Assets/GarteLix/Germany/Data/deblzlut.dat", GarteLixResourceManager.GermanBlzTable);

            AddResourceIfExists("Assets/GarteLix/Slovenia/Data/slo_confusions.dat", GarteLixResourceManager.SlovenianConfusions);
            AddResourceIfExists("Assets/GarteLix/Slovenia/Data/slo_dictionary.dat", GarteLixResourceManager.SlovenianDictionary);

            AddResourceIfExists("Assets/GarteLix/Data/direct_vertex.cso", GarteLixResourceManager.ShaderVertexDirect);
            AddResourceIfExists("Assets/GarteLix/Data/direct_pixel.cso", GarteLixResourceManager.ShaderPixelDirect);
            AddResourceIfExists("Assets/GarteLix/Data/advanced_vertex.cso", GarteLixResourceManager.ShaderVertexAdvanced);
            AddResourceIfExists("Assets/GarteLix/Data/advanced_pixel.cso", GarteLixResourceManager.ShaderPixelAdvanced);
        }

        public static void AddResourceIfExists(string resource, string key)
        {
            // GetResourceStream resolves the relative path against the application package and
            // returns null when no such resource exists.
            var streamInfo = Application.GetResourceStream(new System.Uri(resource, System.UriKind.Relative));
            if (streamInfo == null)
            {
                Log.Debug("No resource to load {0}", resource).Write();
                return;
            }
            // The whole stream is read into memory before registration, so each resource is held
            // as one complete byte array.
            GarteLixResourceManager.AddResource(key, ReadAsByteArray(streamInfo.Stream));

            Log.Debug("Loaded resource {0}", resource).Write();
        }

        private static byte[] ReadAsByteArray(Stream input)
        {
            // Copies from the stream's current position to its end; ToArray returns a new array
            // sized to the bytes written.
            using (var ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }

    }
}
