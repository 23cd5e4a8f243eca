/*
 * Defines the records that describe a link between a parent and a child dataset, the request
 * shapes for creating such links and for searching, and FluentValidation validators for them. The
 * validators reject empty ids, empty field lists, undefined enum values and blank search text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

using WelveLia.Application.Interfaces;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Enums;

using FluentValidation;

namespace WelveLia.Application.DTOs.DataSets;

public record RelationshipStructureDto(
    Guid Id,                                //ID набора данных (Parent или Child)
    Guid? RelationDatasetId,                //ID dataset связи
    List<DataSetFieldDto>? RelationDatasetParentFields,             //Связующие поля для Parent
    List<DataSetFieldDto>? RelationDatasetChildFields,              //Связующие поля для Child
    Guid ParentDataSetId,                   //ID Parent набора данных 
    List<DataSetFieldDto> ParentFields,     //Параметры Parent набора данных 
    Guid ChildDataSetId,                    //ID Child набора данных 
    List<DataSetFieldDto> ChildFields,      //Параметры Child набора данных 
    ModelRelationshipType RelationshipType, //Тип связи
    DataSetType DataSetType = DataSetType.Table) //Тип DataSet
{
    /// <summary>
    /// Chains to the primary constructor with the link dataset id and both link field lists set to
    /// null. Use it when two datasets are joined directly, with no separate link dataset. Unlike
    /// the primary constructor, callers must pass DataSetType explicitly.
    /// </summary>
    public RelationshipStructureDto(
        Guid Id,
        Guid ParentDataSetId,
        List<DataSetFieldDto> ParentFields,
        Guid ChildDataSetId,
        List<DataSetFieldDto> ChildFields,
        ModelRelationshipType RelationshipType,
        DataSetType DataSetType)
        : this(Id, null, null, null, ParentDataSetId, ParentFields, ChildDataSetId, ChildFields, RelationshipType, DataSetType)
    {
    }
}

public class CreateRelationshipDtoValidator : AbstractValidator<RelationshipStructureDto>
{
    public CreateRelationshipDtoValidator()
    {
        // NotEmpty on a Guid fails only for Guid.Empty. On the field lists it fails for null or
        // zero items. The optional link dataset properties have no rule, so they may be null.
        RuleFor(x => x.Id)
           .NotEmpty();

        RuleFor(x => x.ParentDataSetId)
            .NotEmpty();

        RuleFor(x => x.ParentFields)
            .NotEmpty();

        RuleFor(x => x.ChildDataSetId)
            .NotEmpty();

        RuleFor(x => x.ChildFields)
            .NotEmpty();

        // IsInEnum fails for integers cast to the enum that match no defined member. For example,
        // (ModelRelationshipType)999 is rejected.
        RuleFor(x => x.RelationshipType)
            .IsInEnum();
    }
}



public record RelationshipStructureRequestDto(
    Guid ParentDataSetId,                     //ID Parent набора данных 
    Guid ChildDataSetId,                      //ID Child набора данных 
    ModelRelationshipType RelationshipType);  //Тип связи

public class CreateRelationshipStructureRequestValidator : AbstractValidator<RelationshipStructureRequestDto>
{
    public CreateRelationshipStructureRequestValidator()
    {
        RuleFor(x => x.ParentDataSetId)
            .NotEmpty();

        RuleFor(x => x.ChildDataSetId)
            .NotEmpty();

        RuleFor(x => x.RelationshipType)
            .IsInEnum();

    }
}

public record SearchDataDto (
    IEnumerable<Dictionary<string, object>> Data,    //Сами данные
    List<DataSet> JoinDataSets,                      //DataSet`ы для связи
    DataSet DataSet);                                //Основной dataset 

public class SearchDataRequestDto
{
    public string? Value { get; set; }
}

public class SearchDataRequestDtoValidator : AbstractValidator<SearchDataRequestDto>
{
    public SearchDataRequestDtoValidator()
    {
        // WithMessage applies only to NotEmpty, so a null Value gets the library's default NotNull
        // message. NotEmpty also rejects whitespace-only text such as "  ".
        RuleFor(x => x.Value).NotNull().NotEmpty().WithMessage("Поле для поиска не должен быть пусто");
    }
}
