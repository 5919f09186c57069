/// <summary>
/// Holds the agent settings that Program binds from the ClientConfiguration section, plus fixed
/// relative paths for the rules, register and set-status APIs.
/// </summary>
internal sealed class AgentConfig
{
 public string Host {get;set;}

 public int PeriodInSeconds {get;set;}

 public string IpSetSaveFile {get;set;}

 public string IpTablesSaveFile {get;set;}


 public static string RulesApi => "/api/v1/rules";

 public static string RegisterApi => "/api/v1/Clients/register";
 public static string SetStatusApi => "/api/v1/Clients/setstatus";



}
