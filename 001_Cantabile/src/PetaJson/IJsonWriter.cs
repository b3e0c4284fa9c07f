/*
 * Contract for writing JSON: literals, raw text, keys and values; WriteArray and WriteDictionary
 * take an Action whose body writes their contents.
 */
using System;

namespace PetaJson
{
    public interface IJsonWriter
    {
        void WriteStringLiteral(string str);

        void WriteRaw(string str);

        void WriteArray(Action callback);
        void WriteDictionary(Action callback);

        void WriteValue(object value);
        void WriteElement();

        void WriteKey(string key);
        void WriteKeyNoEscaping(string key);
    }
}
