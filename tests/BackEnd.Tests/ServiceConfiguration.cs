/*
 * Creates watch keys under the service's Parameters\Watches key in HKEY_LOCAL_MACHINE, each named
 * "test-" plus a fresh Guid, and adds HeadStart and Replicate items beneath them. Every watch key
 * it creates stays open in a list until Dispose closes it and deletes its subtree by name.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using SybeVan.ImageManager.Common.Win32;

namespace BackEnd.Tests
{
    // Watches of the service's registry configuration written by a test, removed afterwards.
    public sealed class ServiceConfiguration : IDisposable
    {
        private const string WatchesKey = @"System\CurrentControlSet\Services\SybeVan ImageManager\Parameters\Watches";
        private readonly List<RegistryKey> watches = new List<RegistryKey>();

        public RegistryKey Watch(string path)
        {
            // The random suffix keeps the watches of different tests apart under the shared key.
            var watch = Registry.LocalMachine.CreateSubKey(WatchesKey + "\\test-" + Guid.NewGuid().ToString("N"));
            watches.Add(watch);
            // A null path writes no Path value, which gives a watch without a folder.
            if (path != null)
                watch.SetValue("Path", path);
            return watch;
        }

        public void HeadStart(RegistryKey watch, HeadStartOperation type, string destination, string virtualFile)
        {
            // Each item gets its own random subkey, and its one target goes under Targets\1.
            using (var item = watch.CreateSubKey(@"HeadStart\" + Guid.NewGuid().ToString("N")))
            using (var target = item.CreateSubKey(@"Targets\1"))
            {
                item.SetValue("Type", (int)type);
                if (destination != null)
                    target.SetValue("Destination", destination);
                target.SetValue("VirtualFile", virtualFile);
            }
        }

        public void Replicate(RegistryKey watch, string destination)
        {
            using (var item = watch.CreateSubKey(@"Replicate\" + Guid.NewGuid().ToString("N")))
                item.SetValue("Destination", destination);
        }

        public void Dispose()
        {
            if (watches.Count == 0) // Mono's registry is not safe to open from tests running beside this one
                return;
            using (var key = Registry.LocalMachine.OpenSubKey(WatchesKey, true))
                foreach (var watch in watches)
                {
                    watch.Dispose();
                    // Name is the full key path, so the text after its last backslash is the
                    // subkey to delete; false means a subkey that is already gone raises no error.
                    key.DeleteSubKeyTree(watch.Name.Substring(watch.Name.LastIndexOf('\\') + 1), false);
                }
        }
    }
}
