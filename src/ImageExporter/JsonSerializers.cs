/*
 * Builds DataContractJsonSerializer instances for a type T, a List of T or a Dictionary of T to U,
 * and each call returns a new serializer.
 */
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

namespace Exporting {
    class JsonSerializers {
        public static DataContractJsonSerializer CreateSerializer<T>() {
            return new DataContractJsonSerializer(typeof(T));
        }

        /// <summary>
        /// The OCR pipeline uses this one to write its WordResult list as a JSON array.
        /// </summary>
        public static DataContractJsonSerializer CreateListSerializer<T>() {
            return new DataContractJsonSerializer(typeof(List<T>));
        }

        public static DataContractJsonSerializer CreateDictionarySerializer<T, U>() {
            return new DataContractJsonSerializer(typeof(Dictionary<T, U>));
        }
    }
}
