/*
 * Declares settings payload types. UiSettings has no members, and UiSettingsChanged carries a
 * numeric setting type and a boolean value under the JSON names type and value.
 */
using System.Text.Json.Serialization;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.Types;

public class UiSettings
{
}

// Sent from the UI whenever a setting is changed                                                                                                                                    
public class UiSettingsChanged
{                                                                                                                                                                         
    /// <summary>
    /// Because of WhenWritingDefault, a Type of 0 is left out when writing JSON, so a reader sees
    /// the property as absent rather than as 0.
    /// </summary>
    [JsonPropertyName("type")]                                                                                                                                            
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]                                                                                                      
    public int Type;                                                                                                                                                      
                                                                                                                                                                          
    /// <summary>
    /// Likewise, a false Value is omitted when writing, so only true appears in output. A missing
    /// value stays false when read back.
    /// </summary>
    [JsonPropertyName("value")]                                                                                                                                           
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]                                                                                                      
    public bool Value;                                                                                                                                                    
}
