/*
 * Two one-method interfaces whose implementers receive an IJsonWriter in OnJsonWriting or
 * OnJsonWritten.
 */
namespace PetaJson
{
    interface IJsonWriting
    {
        void OnJsonWriting(IJsonWriter w);
    }

    interface IJsonWritten
    {
        void OnJsonWritten(IJsonWriter w);
    }
}
