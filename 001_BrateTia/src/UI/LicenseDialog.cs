using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using SharedLib.License;

namespace BrateTia.UI;

/// <summary>
/// Activation dialog of the Device Hub: a Business key or a Personal sign-in is validated by
/// LicenseManager, then relayed to the service, which stores it. OK only once the service has it.
/// </summary>
public sealed class LicenseDialog : Form
{
    private readonly ILogger _logger;
    private readonly RadioButton _business = new() { Text = "Business licence key", Checked = true, AutoSize = true, Location = new Point(16, 16) };
    private readonly RadioButton _personal = new() { Text = "Personal (sign in with Google)", AutoSize = true, Location = new Point(16, 76) };
    private readonly TextBox _key = new() { Location = new Point(36, 42), Width = 300 };
    private readonly Label _status = new() { Location = new Point(16, 108), Size = new Size(340, 40), ForeColor = Color.Firebrick };
    private readonly Button _save = new() { Text = "Save", Location = new Point(180, 156), Width = 80 };
    private readonly Button _cancel = new() { Text = "Cancel", Location = new Point(270, 156), Width = 80, DialogResult = DialogResult.Cancel };

    public LicenseDialog(ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        Text = "Activate BrateTia";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(370, 196);
        AcceptButton = _save;
        CancelButton = _cancel;
        _personal.CheckedChanged += (_, _) => _key.Enabled = _business.Checked;
        _save.Click += async (_, _) => await SaveAsync();
        Controls.AddRange(new Control[] { _business, _key, _personal, _status, _save, _cancel });
    }

    /// <summary>The refusal or error shown to the user, empty while there is none.</summary>
    public string StatusText => _status.Text;

    public string LicenseKey { get => _key.Text; set => _key.Text = value; }

    public async Task<bool> SaveAsync()
    {
        _save.Enabled = false;
        _status.Text = "Validating…";
        try
        {
            var info = _business.Checked
                ? await LicenseManager.ValidateBusinessLicenseAsync(_key.Text)
                : await LicenseManager.ProcessPersonalLicenseAsync();
            if (!info.IsValid)
            {
                _status.Text = info.ErrorMessage ?? "The licence was not accepted.";
                return false;
            }

            var (stored, error) = await LicenseBootstrapRelay.SendAsync(info, _logger, CancellationToken.None);
            if (!stored)
            {
                _status.Text = error ?? "The service did not store the licence.";
                return false;
            }

            DialogResult = DialogResult.OK;
            Close();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Activation failed.");
            _status.Text = ex.Message;
            return false;
        }
        finally
        {
            _save.Enabled = true;
        }
    }
}
