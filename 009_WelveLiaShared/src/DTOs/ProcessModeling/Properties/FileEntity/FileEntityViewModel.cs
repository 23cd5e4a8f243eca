namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;

/// <summary>
/// A file attached to a property value; its fields are added by this part's owner.
/// </summary>
public class FileEntityViewModel;
