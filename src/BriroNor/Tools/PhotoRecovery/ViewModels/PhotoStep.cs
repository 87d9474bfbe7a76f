namespace BriroNor.Tools.PhotoRecovery.ViewModels;

/// <summary>The pages of the tool, in the order a recovery goes through them.</summary>
public enum PhotoStep { Source, Scanning, Results, Saving, Done }
