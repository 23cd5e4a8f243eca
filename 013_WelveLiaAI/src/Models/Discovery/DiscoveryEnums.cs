namespace WelveLia.AI.Models.Discovery;

public enum DiscoveryModuleStatus { Running, Completed, Failed }
public enum DiscoveryTriggerSource { Manual, Scheduled, Api, ManualUpload, AiAgentInitiated }
