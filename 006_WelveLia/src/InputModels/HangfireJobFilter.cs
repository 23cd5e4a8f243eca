namespace WelveLia.InputModels;

public class HangfireJobFilter
{
    public string Queue { get; set; }
}
