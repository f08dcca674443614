/*
 * A ResourceManager that looks a name up in a main manager and, when that returns null, in a
 * fallback, so one resource set can override only some strings of another. WrapResources finds a
 * resources class's static ResourceManager property by reflection. If the assembly embeds a
 * matching "<BaseName>.i<lang>" resource, it builds a wrapper with the existing manager as
 * fallback and stores it in the class's resourceMan field, so later lookups through that class go
 * through the wrapper.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows;

namespace WELBETOR.Activation.Utils {
    // Wrapes main resource manager together with default one so you cand edit only several strings
    // in cadres.resx to override same strings in cadresru-ru.resx or so.
    internal class ResourceManagerFallbackWrap : ResourceManager {
        private ResourceManager _Main;
        private ResourceManager _Fallback;

        public ResourceManagerFallbackWrap(ResourceManager main, ResourceManager fallback) {
            Main = main;
            Fallback = fallback;
        }

        public ResourceManager Main { get => _Main; set => _Main = value; }
        public ResourceManager Fallback { get => _Fallback; set => _Fallback = value; }

        /// <summary>
        /// Reads from Main, but sets both managers so that the two lookups match names the same
        /// way.
        /// </summary>
        public override bool IgnoreCase {
            get {
                return Main.IgnoreCase;
            }
            set {
                Main.IgnoreCase = value;
                Fallback.IgnoreCase = value;
            }
        }

        /// <summary>
        /// Names and set type are reported from Main alone.
        /// </summary>
        public override string BaseName => Main.BaseName;

        public override System.Type ResourceSetType => Main.ResourceSetType;

        public override object GetObject(string name, CultureInfo culture) {
            // A null from Main means the name is missing there, so the fallback answers instead.
            return Main.GetObject(name, culture) ?? Fallback.GetObject(name, culture);
        }

        public override object GetObject(string name) {
            return Main.GetObject(name) ?? Fallback.GetObject(name);
        }

        /// <summary>
        /// Only Main's set is returned, so a caller that enumerates it sees none of the fallback's
        /// entries.
        /// </summary>
        public override ResourceSet GetResourceSet(CultureInfo culture, bool createIfNotExists, bool tryParents) {
            var result = Main.GetResourceSet(culture, createIfNotExists, tryParents);
            Fallback.GetResourceSet(culture, createIfNotExists, tryParents); // this triggers resx loading!
            return result;
        }

        public override string GetString(string name, CultureInfo culture) {
            return Main.GetString(name, culture) ?? Fallback.GetString(name, culture);
        }

        public override string GetString(string name) {
            return Main.GetString(name) ?? Fallback.GetString(name);
        }

        public override void ReleaseAllResources() {
            Main.ReleaseAllResources();
            Fallback.ReleaseAllResources();
        }

        /// <summary>
        /// With base name "A.Res" and originalLang "en", the searched name is "A.Res.ien".
        /// </summary>
        internal static bool WrapWelbeTorResources(System.Type res, string originalLang) {
            return WrapResources(res, ".i", originalLang);
        }

        private static bool WrapResources(System.Type res, string prefix, string originalLang) {
            var resourceManagerProperty = res.GetProperty("ResourceManager", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            if (resourceManagerProperty != null && resourceManagerProperty.GetValue(null) is ResourceManager originalResources) {
                // wrap
                string resName = originalResources.BaseName + prefix + originalLang;
                ResourceManager newResources = null;
                // A prefix match is used because embedded names carry a ".resources" suffix, as in
                // "A.Res.ien.resources".
                foreach (var sname in res.Assembly.GetManifestResourceNames()) {
                    if (sname.StartsWith(resName)) {
                        newResources = new ResourceManagerFallbackWrap(new ResourceManager(resName, res.Assembly), originalResources);
                        break;
                    }
                }
                // This returns false and leaves the class unchanged when the property, the
                // embedded resource or the resourceMan field is absent.
                var resourceManField = res.GetField("resourceMan", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (resourceManField != null && newResources != null) {
                    resourceManField.SetValue(null, newResources);
                    return true;
                }
            }
            return false;
        }
    }
}
