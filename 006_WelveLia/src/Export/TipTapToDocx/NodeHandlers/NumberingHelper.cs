/*
 * Creates a separate single-level list definition for each call, so each list gets its own
 * numbering sequence. It also builds the paragraph property that points at that definition at
 * level 0. CreateNumbering gets or adds the numbering part and writes an abstract definition plus
 * an instance that share one id from the context counter.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// 编号/列表辅助：创建 NumberingDefinitionsPart 及 NumberingProperties
/// </summary>
public static class NumberingHelper
{
    /// <summary>
    /// 在文档中创建编号定义并返回 numId
    /// </summary>
    public static int CreateNumbering(ConversionContext context, bool isOrdered)
    {
        var numId = context.GetNextNumberingId();

        // 获取或创建编号定义部件
        var numberingPart = context.MainPart.NumberingDefinitionsPart
            ?? context.MainPart.AddNewPart<NumberingDefinitionsPart>();

        // A numbering part can exist without a root element, so the root is created when it is
        // missing.
        if (numberingPart.Numbering is null)
        {
            numberingPart.Numbering = new Numbering();
        }

        // The abstract id reuses the instance id; both come from the same counter, so each value
        // stays unique.
        var abstractNumId = numId;

        // 创建 AbstractNum（抽象编号定义）
        var abstractNum = new AbstractNum(
            new Level(
                new StartNumberingValue { Val = 1 },
                new NumberingFormat { Val = isOrdered ? NumberFormatValues.Decimal : NumberFormatValues.Bullet },
                new LevelText { Val = isOrdered ? "%1." : "•" })
            { LevelIndex = 0 })
        {
            AbstractNumberId = abstractNumId
        };

        // 创建 NumberingInstance
        var numberingInstance = new NumberingInstance(
            new AbstractNumId { Val = abstractNumId })
        {
            NumberID = numId
        };

        // The schema puts every abstractNum before any num element. The new abstractNum is
        // therefore inserted ahead of the first existing instance, while the new instance goes at
        // the end.
        var existingInstance = numberingPart.Numbering.Elements<NumberingInstance>().FirstOrDefault();
        if (existingInstance is null)
        {
            numberingPart.Numbering.AppendChild(abstractNum);
        }
        else
        {
            numberingPart.Numbering.InsertBefore(abstractNum, existingInstance);
        }

        numberingPart.Numbering.AppendChild(numberingInstance);

        return numId;
    }

    /// <summary>
    /// 创建引用编号的 NumberingProperties 元素
    /// </summary>
    public static NumberingProperties CreateNumberingProperties(int numberingId)
    {
        return new NumberingProperties
        {
            NumberingLevelReference = new NumberingLevelReference { Val = 0 },
            NumberingId = new NumberingId { Val = numberingId }
        };
    }
}
