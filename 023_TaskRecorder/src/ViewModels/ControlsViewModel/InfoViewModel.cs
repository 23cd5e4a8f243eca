/*
 * Turns a license state into the title and description of an information screen. Each parameter
 * received first hides the spinner, then the switch sets both texts, so no text is left over from
 * an earlier state.
 */
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Properties;
using TaskRecorder.ViewModels.Base;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TaskRecorder.ViewModels.ControlsViewModel;

public partial class InfoViewModel : ViewModelBase, IParameterReceiver<LicenseState>
{
    [ObservableProperty]
    private string _title;
    
    [ObservableProperty]
    private string _description;

    [ObservableProperty]
    private bool _showSpinner;


    public void ReceiveParameter(LicenseState status)
    {
        ShowSpinner = false;
        // Each named case sets both texts and returns. Any other value falls to the default
        // branch, including LicenseDeactivated, which MainViewModel sends here. That branch shows
        // the connection-problem title with the repeat text.
        switch (status)
        {
            case LicenseState.WaitActivation:
                Title = Resources.WaitActivation;
                Description = Resources.ContactSA;
                return;
            case LicenseState.ConnectionError:
                Title = Resources.Connection_Problem;
                Description = Resources.DarkRecordingOnBaseLocalLicense;
                return;
            case LicenseState.OnlyDarkLicense:
                Title = Resources.OnlyDarkLicense;
                Description = string.Empty;
                return;
            default:
                Title = Resources.Connection_Problem;
                Description = Resources.Repeat;
                break;
        }
    }
}
