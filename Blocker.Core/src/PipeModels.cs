/*
 * Holds the string values for pipe command names, two partner sub-command values and request
 * statuses. ServerSync.ResolveRequests compares a request's Status against Pending and writes
 * Approved or Expired, so these spellings must match on every side that reads them.
 */
using System.Text.Json;

namespace Blocker.Core;

/// <summary>
/// Named-pipe protocol between GUI and agent. Deliberately string-based
/// and self-contained: the same C# models serve the GUI and the agent.
/// </summary>
public static class PipeCommands
{
    public const string State = "state";
    public const string Login = "login";
    public const string Logout = "logout";
    public const string Set = "set";
    public const string AddKeyword = "addkw";
    public const string DeleteKeyword = "delkw";
    public const string Request = "request";
    public const string Requests = "requests";
    public const string Apply = "apply";
    public const string Log = "log";
    public const string Sync = "sync";
    public const string ReportMatch = "match";
    public const string Partner = "partner";
    public const string Ping = "ping";
    public const string Update = "update";

    /// <summary>
    /// Neither "get" nor "add" collides with any command string above.
    /// </summary>
    public const string PartnerGet = "get";
    public const string PartnerAdd = "add";
}

public static class RequestStatus
{
    /// <summary>
    /// ResolveRequests acts only on Pending requests: a request becomes Approved when its group is
    /// unlocked, or Expired once it is more than 30 days old.
    /// </summary>
    public const string Pending = "Pending";
    public const string Approved = "Approved";
    public const string Rejected = "Rejected";
    public const string Expired = "Expired";
    public const string Consumed = "Consumed";
}
