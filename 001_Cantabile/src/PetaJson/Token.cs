/*
 * Kinds of lexical token; EOF is 0, so a default Token value is EOF.
 */
namespace PetaJson
{
    public enum Token
    {
        EOF = 0,

        Identifier = 1,
        Literal = 2,

        OpenBrace = 3,
        CloseBrace = 4,
        OpenSquare = 5,
        CloseSquare = 6,
        Equal = 7,
        Colon = 8,
        SemiColon = 9,
        Comma = 10,
    }
}
