using Google.Android.Material.Button;

namespace ZensaRo.Controls.Handlers;

public partial class CogButtonHandler
{
    /// <summary>Every page focuses its Save button after the last field, so it must take the focus in touch mode.</summary>
    protected override void ConnectHandler(MaterialButton platformView)
    {
        base.ConnectHandler(platformView);
        platformView.FocusableInTouchMode = true;
    }
}
