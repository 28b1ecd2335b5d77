/*
 * Wipes all app data, recordings and saved JSON files included, by recursively deleting the root
 * folder.
 */
using System.IO;

namespace MzansiCall.Services
{
    public sealed class FactoryResetService
    {
        public void Reset()
        {
            if (Directory.Exists(AppStorage.RootFolder))
            {
                Directory.Delete(AppStorage.RootFolder, true);
            }
        }
    }
}
