/*
 * String names of group operations, kept as constants so every caller uses the same spelling. Each
 * value is its constant's name in lowercase, except AvatarGet, whose value is avatar_get. A blank
 * line splits the first seven constants from the rest, but the code gives that split no meaning.
 */
namespace Quatezo.Core;

/// <summary>
/// Names of the group operations.
/// </summary>
public static class GroupOp
{
    public const string Create = "create";
    public const string Add = "add";
    public const string Remove = "remove";
    public const string Leave = "leave";
    public const string Role = "role";
    public const string Meta = "meta";
    public const string Notify = "notify";

    public const string Invite = "invite";
    public const string Delete = "delete";
    public const string Join = "join";
    public const string Peek = "peek";
    public const string Members = "members";
    public const string List = "list";
    public const string Info = "info";
    public const string Sync = "sync";
    public const string History = "history";
    public const string Post = "post";
    public const string Reactions = "reactions";
    public const string Avatar = "avatar";
    public const string AvatarGet = "avatar_get";
    public const string Common = "common";
}
