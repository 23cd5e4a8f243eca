using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Services.TableManagement;

// The field a value is converted for; the type checks name it when they log a failure.
internal record struct FieldConversionScope(DataSetField field);
