/*
 * Groups the parsed masters and pages, keeping each list's index entries separate from their
 * contents.
 */
using WelveLia.VisioTools.Schema.Master;
using WelveLia.VisioTools.Schema.Page;

namespace WelveLia.VisioTools.Schema;

public class VsdxPackage
{
    public List<Master.Master>? MastersInfo { get; set; }
    public List<MasterContent>? Masters { get; set; }

    public List<Page.Page>? PagesInfo { get; set; }
    public List<PageContent>? Pages { get; set; }
}
