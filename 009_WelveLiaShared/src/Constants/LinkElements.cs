/*
 * Maps a notation to its link element name and recognises either link element name.
 */
namespace WelveLia.Shared.Constants;

public static class LinkElements
{
    public static string LinkElementByNotationName(string notationName)
    {
        // Compares without case; every other notation, known or not, gets superProcess.
        if (notationName.ToLower() == Notations.BPMN.ToLower())
        {
            return "callActivity";
        }
        else
        {
            return "superProcess";
        }
    }

    public static Boolean IsLinkElement(string element)
    {
        if (element == "callActivity" || element == "superProcess")
        {
            return true;
        } 
        {
            return false;
        }
    }
}
