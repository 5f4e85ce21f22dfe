using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

/// <summary>
/// A group, or a group style when only the style fields are set. Fields that were not requested
/// stay null and are left out.
/// </summary>
public class GroupInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("groupName")]
    public string GroupName { get; set; }

    [JsonPropertyName("groupStyleName")]
    public string GroupStyleName { get; set; }

    [JsonPropertyName("groupStyleGuid")]
    public Guid? GroupStyleGuid { get; set; }

    [JsonPropertyName("nodeCount")]
    public int? NodeCount { get; set; }

    [JsonPropertyName("position")]
    public Position Position { get; set; }

    [JsonPropertyName("collapsed")]
    public bool? Collapsed { get; set; }
}

/// <summary>
/// A note. IsPinned tells an unpinned note (false) from one whose pin was not requested (null).
/// </summary>
public class NoteInfo
{
    [JsonPropertyName("noteId")]
    public string NoteId { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; }

    [JsonPropertyName("position")]
    public Position Position { get; set; }

    [JsonPropertyName("isPinned")]
    public bool? IsPinned { get; set; }

    [JsonPropertyName("pinnedNodeId")]
    public string PinnedNodeId { get; set; }
}

/// <summary>
/// The outcome for one id of an add-to-group request; Kind is "node" or "group".
/// </summary>
public class AddToGroupItemInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("kind")]
    public string Kind { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; }

    /// <summary>
    /// The group that already holds the item, when that is why it was skipped or failed.
    /// </summary>
    [JsonPropertyName("existingGroupId")]
    public string ExistingGroupId { get; set; }
}

/// <summary>
/// One group of a batch that could not be created, by its index in the request.
/// </summary>
public class GroupCreationFailureInfo
{
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; }

    [JsonPropertyName("offendingNodeIds")]
    public List<string> OffendingNodeIds { get; set; }

    [JsonPropertyName("existingGroupIds")]
    public List<string> ExistingGroupIds { get; set; }
}

public class CollapseGroupInfo
{
    [JsonPropertyName("groupId")]
    public string GroupId { get; set; }

    [JsonPropertyName("collapsed")]
    public bool Collapsed { get; set; }

    [JsonPropertyName("changed")]
    public bool Changed { get; set; }
}
