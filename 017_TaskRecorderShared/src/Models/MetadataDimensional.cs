/*
 * Gathers a snapshot of the local machine when constructed. It records a new GUID, a UTC
 * timestamp, this assembly's version, the IPv4 addresses, and the user and machine names. It can
 * also take the OS text and screen size from delegates supplied by the caller.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using TaskRecorder.Shared.Models.ViewModels;

namespace TaskRecorder.Shared.Models;

public class MetadataDimensional
{
        public int Id { get; set; }
        public DateTime EventTime { get; set; }
        public int? TaskRecordId { get; set; }
        public int? RecorderId { get; set; }
        public string UserName { get; set; }
        public string MachineName { get; set; }
        public string Guid { get; set; }
        public string OSVersion { get; set; }
        public string RecorderVersion { get; set; }
        public int ScreenHeight { get; set; }
        public int ScreenWidth { get; set; }
        public List<string> NetworkIpsList { get; set; }

    public MetadataDimensional(Func<string> getOsInformation = null, Func<(int Width, int Height)> getScreenSize = null)
    {
        Guid = System.Guid.NewGuid().ToString();
        EventTime = DateTime.UtcNow;
        // GetExecutingAssembly returns the assembly that holds this class, which need not be the
        // running app. A missing version falls back to "0.0.0".
        RecorderVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        NetworkIpsList = [];

        // Resolves this machine's own host name through DNS during construction, so a resolution
        // failure throws from the constructor.
        var addressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
        foreach (IPAddress ipAddress in addressList)
        {
            // Keeps IPv4 addresses only; IPv6 addresses are skipped.
            if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                NetworkIpsList.Add(ipAddress.ToString());
            }
        }

        UserName = Environment.UserName;
        MachineName = Environment.MachineName;
        OSVersion = "unknown";
        if (getOsInformation != null)
        {
            OSVersion = getOsInformation();
        }
        
        // Without this delegate, width and height stay 0.
        if (getScreenSize != null)
        {
            var (width, height) = getScreenSize();
            ScreenWidth = width;
            ScreenHeight = height;
        }
    }
}
