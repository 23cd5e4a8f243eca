using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;
using WelveLia.OpenXMLTools.Helpers.Exceptions;
using WelveLia.OpenXMLTools.Models.Results;

namespace WelveLia.OpenXMLTools.Extensions;

public static class WordprocessingDocumentExtensions
{
    /// <summary>
    /// Задать значение свойства документа по имени свойства. Например "СО-№" -> "ПИМ № 45-2025". В сам документ так же нужно добавить текст "СО-№".
    /// </summary>
    /// <param name="wordDocument"></param>
    /// <param name="propertyName">Наименоване свойства</param>
    /// <param name="newValue">новое значение свойства</param>
    public static Result ReplaceDocumentProperty(this WordprocessingDocument wordDocument, string propertyName, string newValue)
    {
        return ExceptionInterceptor.Use(() =>
        {
            // Names are compared exactly and case-sensitively, and only the first of several
            // properties with the same name is changed.
            var customDocumentProperty = wordDocument.CustomFilePropertiesPart!.Properties
                .Select(p => p as DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty)
                .FirstOrDefault(p => p!.Name == propertyName);
            // A missing property is not created, and the call fails instead.
            if (customDocumentProperty is null)
            {
                throw new Exception($"Custom document property with name '{propertyName}' not exists");
            }
            // The value is always written as a string, whatever type the property held before.
            customDocumentProperty.VTLPWSTR = new VTLPWSTR(newValue);
        });
    }
}
