/*
 * Load returns a nullable string for a name, and Save returns a bool.
 */
namespace Quatezo.Core;

// Name-keyed credential persistence.
public interface IKeyStore
{
    string? Load(string name);
    bool Save(string name, string value);
}
