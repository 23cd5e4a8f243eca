/*
 * Ties a connector setting record, identified by an integer Id, to its UserConnector.
 */
using WelveLia.Domain.Core.Identity.Enitities;

namespace WelveLia.Domain.Core.Identity.Interfaces
{
    public interface IUserConnectorSetting
    {
        int Id { get; set; }

        UserConnector Connector { get; set; }
    }
}
