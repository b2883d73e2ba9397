/*
 * Defines a contract for any object that returns one string from a parameterless call.
 */
namespace ExporterModeloRibbon
{
    public interface IGetStringValue
    {
        string get();
    }
}
