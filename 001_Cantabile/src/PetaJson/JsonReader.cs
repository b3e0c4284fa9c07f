/*
 * Three internal interfaces taking an IJsonReader; OnJsonField also gets the key and returns a
 * bool.
 */
namespace PetaJson
{
    internal interface IJsonLoading
    {
        void OnJsonLoading(IJsonReader r);
    }

    internal interface IJsonLoaded
    {
        void OnJsonLoaded(IJsonReader r);
    }

    internal interface IJsonLoadField
    {
        bool OnJsonField(IJsonReader r, string key);
    }
}
