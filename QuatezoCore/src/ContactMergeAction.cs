/*
 * Three actions, declared as Ignore, Adopt and Delete; the default value is Ignore.
 */
namespace Quatezo.Core;

public enum ContactMergeAction
{
    Ignore,
    Adopt,
    Delete,
}
