namespace WelveLia.Shared.DTOs.ProcessModeling.Properties;

// The parts of a property template kept, as JSON, in its published snapshot.

public class OrgStructTemplateSnapshot
{
    public int Id { get; set; }
    public bool ShowIsAdditionalInfo { get; set; }
    public bool MultiplyValues { get; set; }
}

public class DataSetPropertyTemplateSnapshot
{
    public int Id { get; set; }
    public Guid DataSetId { get; set; }
    public Guid? AdditionalFieldId { get; set; }
    public bool UnlimitedOutputValues { get; set; }
    public bool IsCascade { get; set; }
    public bool ShowMainColumnTitle { get; set; }
    public bool ShowAdditionalColumnTitle { get; set; }
    public DataSetSnapshot DataSet { get; set; } = null!;
    public DataSetFieldSnapshot? AdditionalField { get; set; }
}

public class DataSetSnapshot
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public int? PropertyTypeId { get; set; }
    public List<DataSetFieldSnapshot> Fields { get; set; } = [];
}

public class DataSetFieldSnapshot
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public string Alias { get; set; } = null!;
    public string DataType { get; set; } = null!;
    public bool IsPrimaryKey { get; set; }
    public bool IsMain { get; set; }
    public int DisplayOrder { get; set; }
}
