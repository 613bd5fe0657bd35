/*
 * Turns JSON text into typed objects and back, with a new JavaScriptSerializer for each call; the
 * updater reads and stores manifests through it.
 */
using System.Web.Script.Serialization;

namespace LinnenbachLauncher
{
    public static class Json
    {
        public static T Read<T>(string text)
        {
            return new JavaScriptSerializer().Deserialize<T>(text);
        }

        public static string Write(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }
    }
}
