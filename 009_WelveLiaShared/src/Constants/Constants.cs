/*
 * Chooses localized Word export template paths from the current culture; each nested class pairs
 * path constants with a GetPathByCulture switch that falls back to the Russian template.
 */
using System.Globalization;

namespace WelveLia.Shared.Constants;

public static class Constants
{
  public static class ExportWordTemplate
  {
    public const string PATH_DEFAULT = "wwwroot/Export/Word/ru/process-template.docx";
    public const string PATH_RU = "wwwroot/Export/Word/ru/process-template.docx";
    public const string PATH_EN = "wwwroot/Export/Word/en/process-template.docx";
    public const string PATH_ES = "wwwroot/Export/Word/es/process-template.docx";
    public const string PATH_PT = "wwwroot/Export/Word/pt/process-template.docx";
    public const string PATH_PT_BR = "wwwroot/Export/Word/pt-br/process-template.docx";

    public static string GetPathByCulture()
    {
      // Matches the whole lowercased culture name, so "pt-BR" gives PATH_PT_BR, while a regional
      // name such as "en-US" becomes "en-us", matches no case and returns PATH_RU.
      var culture = CultureInfo.CurrentCulture.Name.ToLower();
      return culture switch
      {
        "ru" => PATH_RU,
        "en" => PATH_EN,
        "es" => PATH_ES,
        "pt" => PATH_PT,
        "pt-br" => PATH_PT_BR,
        _ => PATH_RU
      };
    }
  }
  public static class ExportDasWordTemplate
  {
    public const string PATH_RU = "wwwroot/Export/Word/ru/DAS_Template.docx";
    public const string PATH_EN = "wwwroot/Export/Word/en/DAS_Template.docx";
    public const string PATH_ES = "wwwroot/Export/Word/es/DAS_Template.docx";

    public const string PATH_PT = "wwwroot/Export/Word/pt/DAS_Template.docx";
    public const string PATH_PT_BR = "wwwroot/Export/Word/pt-br/DAS_Template.docx";
    public const string PATH_DEFAULT = PATH_RU;

    public static string GetPathByCulture()
    {
      var culture = CultureInfo.CurrentCulture.Name.ToLower();
      return culture switch
      {
        "ru" => PATH_RU,
        "en" => PATH_EN,
        "es" => PATH_ES,
        "pt" => PATH_PT,
        "pt-br" => PATH_PT_BR,
        "br" => PATH_PT,
        _ => PATH_RU
      };
    }
  }
}
