/*
 * Contract for elements that hold a settable list of abstract data associations.
 */
using WelveLia.BpmnTools.Schema.Abstractions;

namespace WelveLia.BpmnTools.Schema.Interfaces;

public interface IDataAssociation
{
    List<AbstractDataAssociation> DataAssociations { get; set; }
}
