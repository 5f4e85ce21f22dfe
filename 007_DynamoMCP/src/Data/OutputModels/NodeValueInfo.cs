/*
 * Describes one node's value for JSON output: its identity, position, kind and current value, the
 * choices it offers with a selection, a slider range, whether and how it can be edited, plus
 * messages, a note and a read error.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dynamo.MCP.Data.OutputModels;

public class NodeValueInfo
{
    [JsonPropertyName("nodeIdentifier")]
    public NodeIdentifier NodeIdentifier { get; set; }

    [JsonPropertyName("position")]
    public Position Position { get; set; }

    [JsonPropertyName("valueKind")]
    public string ValueKind { get; set; }

    /// <summary>
    /// Held as a string, so numeric or boolean values reach clients in text form.
    /// </summary>
    [JsonPropertyName("currentValue")]
    public string CurrentValue { get; set; }

    [JsonPropertyName("selectedIndex")]
    public int? SelectedIndex { get; set; }

    [JsonPropertyName("selectedUnderlyingValue")]
    public string SelectedUnderlyingValue { get; set; }

    /// <summary>
    /// Paired with AvailableValuesTotal and AvailableValuesTruncated, which carry a total count and
    /// a truncation flag for this list.
    /// </summary>
    [JsonPropertyName("availableValues")]
    public List<string> AvailableValues { get; set; }

    [JsonPropertyName("availableValuesTotal")]
    public int? AvailableValuesTotal { get; set; }

    [JsonPropertyName("availableValuesTruncated")]
    public bool? AvailableValuesTruncated { get; set; }

    [JsonPropertyName("availableValuesState")]
    public string AvailableValuesState { get; set; }

    [JsonPropertyName("hostPopulated")]
    public bool? HostPopulated { get; set; }

    [JsonPropertyName("sliderRange")]
    public SliderRangeInfo SliderRange { get; set; }

    [JsonPropertyName("messages")]
    public List<string> Messages { get; set; }
    
    [JsonPropertyName("isEditable")]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public bool IsEditable { get; set; }

    [JsonPropertyName("editWith")]
    public string EditWith { get; set; }

    [JsonPropertyName("argumentHint")]
    public string ArgumentHint { get; set; }

    [JsonPropertyName("notEditableReason")]
    public string NotEditableReason { get; set; }

    [JsonPropertyName("note")]
    public string Note { get; set; }

    [JsonPropertyName("runRequiredAfterEdit")]
    public bool? RunRequiredAfterEdit { get; set; }

    [JsonPropertyName("valueTruncated")]
    public bool? ValueTruncated { get; set; }

    [JsonPropertyName("readError")]
    public string ReadError { get; set; }
}

/// <summary>
/// Slider minimum, maximum and step are kept as strings rather than numbers.
/// </summary>
public class SliderRangeInfo
{
    [JsonPropertyName("min")]
    public string Min { get; set; }

    [JsonPropertyName("max")]
    public string Max { get; set; }

    [JsonPropertyName("step")]
    public string Step { get; set; }
}
