namespace WelveLia.Shared.Constants;

/// <summary>
/// Numeric handle ids of connector ends on a node's outline: the legacy ids of the domain's
/// ConnectorAnchors (a source id and a target id per border point; U-prefixed and higher-numbered
/// names are the target ones). TR1, TS1 and T have no id of their own in that model and take ids
/// outside it.
/// </summary>
public static class ConnectorType
{
    public const int BM2 = 0, TM3 = 1, TM2 = 2, BR1 = 3, RM2 = 4, RM3 = 5, LM2 = 6, LM3 = 7, TR1 = 8, TS1 = 9,
        BUR1 = 14, BL1 = 15, UTR1 = 16, UTL1 = 17, TUR1 = 18, TL1 = 19, UBR1 = 20, UBL1 = 21,
        RT2 = 22, RB1 = 23, RT5 = 24, RB4 = 25, LT1 = 26, LB1 = 27, LT2 = 28, LB2 = 29, T = 30;
}
