using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Talberia.Serialization
{
    public static class ObjectCloner
    {
        /// <summary>
        /// Deep copy through binary serialization: the object and all it references must be serializable.
        /// </summary>
        public static T Clone<T>(object obj)
        {
            using (var buffer = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(buffer, obj);
                buffer.Position = 0;
                return (T)formatter.Deserialize(buffer);
            }
        }
    }
}
