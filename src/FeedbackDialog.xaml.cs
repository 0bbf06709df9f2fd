/*
 * Dialog that gathers feedback text, a name, contact info and an optional picture of at most 2 MB,
 * then sends them from a background task. Loading a picture fills _bufferbyte and
 * _advicePicFormat, and deleting it clears the buffer. SubmitButton_Click validates the inputs,
 * saves name and contact to the user profile, and passes the text values and those fields to
 * AdviceService. AdviceService builds a protocol-buffer Advice message, calls the web service and
 * records failure text in _feedbackError. The submit task then closes the dialog and shows a
 * result message on the UI thread.
 */
namespace Elvidor
{
    using log4net;
    using Microsoft.Win32;
    using System;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;
    using Elvidor.Config;
    using Elvidor.Phone;
    using Elvidor.Statis;

    public partial class FeedbackDialog : Window
    {
        private string _advicePicPath = "";
        private string _advicePicFormat = "";
        private byte[] _bufferbyte;
        private string _feedbackError = "";
        private static ILog _logger;

        public FeedbackDialog()
        {
            this.InitializeComponent();
            // The logger field is static but is assigned again each time a dialog is constructed.
            _logger = LogManager.GetLogger("WebService");
            UserProfile userProfile = Elvidor.Config.ConfigService.UserProfile;
            // These values were saved by an earlier submit, so the fields come prefilled.
            this.UserNameTextBox.Text = userProfile.GetFeedbackUserName();
            this.TelephoneNumTextBox.Text = userProfile.GetFeedbackContactInfo();
            this.BtnUpPicture.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Maps the outcome to a FeedbackResult. A true Result gives Succeed, a null or false reply
        /// gives Unknown, and a WebException gives BadInternetConnect. Each failure path leaves its
        /// text in _feedbackError, which the submit task shows in its default case.
        /// </summary>
        public FeedbackResult AdviceService(string sContent, string sPhonenumber, byte[] bufferbyte, string advicePicFormat, string userName)
        {
            try
            {
                ws.Advice.Builder builder = new ws.Advice.Builder();
                Assembly assembly = typeof(MainWindow).Assembly;
                Version version = assembly.GetName().Version;
                builder.SetClientVersion(version.ToString());
                builder.SetContent(sContent);
                builder.SetPhonenumber(sPhonenumber);
                // The picture and its format are sent only together, so a format left over after
                // the picture is deleted is never sent.
                if (bufferbyte != null)
                {
                    builder.SetAdvicepicture(Google.ProtocolBuffers.ByteString.CopyFrom(bufferbyte));
                    builder.SetPictureformat(advicePicFormat);
                }
                builder.SetUserName(userName);
                string osVersion = null;
                SystemInfoHelper.GetOSVersionName(out osVersion);
                builder.SetOsName(osVersion);
                // The phone model is added only while a phone connection is open, and omitted
                // otherwise.
                IPhoneConnection openedConnection = PhoneModuleInterface.GetOpenedConnection();
                if (openedConnection != null)
                {
                    builder.SetPhoneModel(openedConnection.Model);
                }
                ws.Advice advice = builder.Build();
                ws.AdviceReturn return2 = Elvidor.WebService.WebServiceApi.AdviceApi(advice, 0x3a98);
                if (return2 == null)
                {
                    this._feedbackError = "AdviceReturn is null";
                    _logger.Error("Feedback failed. Server return is not recoganized. " + this._feedbackError);
                    return FeedbackResult.Unknown;
                }
                if (return2.Result)
                {
                    _logger.Info("Feedback succeed.");
                    return FeedbackResult.Succeed;
                }
                // This default text is replaced when the server supplies an error message.
                this._feedbackError = "AdviceReturn.Result is false ,without ErrorMessage";
                if (return2.HasErrorMessage)
                {
                    this._feedbackError = "AdviceReturn errorMessage is" + return2.ErrorMessage;
                }
                _logger.Error("Feedback failed. Server return: " + this._feedbackError);
                return FeedbackResult.Unknown;
            }
            catch (WebException exception)
            {
                this._feedbackError = exception.Message;
                _logger.Error("Feedback failed. Network is not available. " + exception.Message);
                return FeedbackResult.BadInternetConnect;
            }
            catch (Exception exception)
            {
                // The result is Unknown only when RethrowInGui returns true; otherwise the
                // exception propagates to the caller.
                if (DispatchedException.RethrowInGui(exception, null))
                {
                    return FeedbackResult.Unknown;
                }
                throw;
            }
        }

        private void DeleteAdvicePic_Clicked(object sender, RoutedEventArgs e)
        {
            // Clearing the buffer is enough to drop the picture, because AdviceService skips both
            // picture fields when the buffer is null.
            this._bufferbyte = null;
            this.AdvicePicName.Visibility = Visibility.Hidden;
            this.AdvicePicName.Text = "";
            this.DeleteAdvicePic.Visibility = Visibility.Hidden;
            this.BtnUpPicture.Visibility = Visibility.Visible;
        }

        private void LoadAdvicePictureButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "Picture文件(*.jpg\\*.png\\*.bmp)|*.jpg;*.png;*.bmp"
            };
            bool? nullable = dialog.ShowDialog();
            // True only when the dialog returned true. Cancel gives false and a null result gives
            // false.
            if (nullable.GetValueOrDefault() && nullable.HasValue)
            {
                FileStream stream = (FileStream) dialog.OpenFile();
                int num = 0x200000;
                // 0x200000 bytes is 2,097,152, the 2MB named in the message. A rejected file
                // leaves any previously loaded picture in _bufferbyte.
                if ((int) stream.Length > num)
                {
                    this.AdvicePicName.Visibility = Visibility.Visible;
                    this.AdvicePicName.Text = "图片超过了2MB请重新选择";
                    SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(0xff, 0, 0));
                    this.AdvicePicName.Foreground = brush;
                }
                else
                {
                    SolidColorBrush brush2 = new SolidColorBrush(Color.FromRgb(0x4c, 0x4c, 0x4c));
                    this.AdvicePicName.Foreground = brush2;
                    this._advicePicPath = dialog.SafeFileName;
                    this.AdvicePicName.Visibility = Visibility.Visible;
                    this.AdvicePicName.Text = this._advicePicPath;
                    this.DeleteAdvicePic.Visibility = Visibility.Visible;
                    this.BtnUpPicture.Visibility = Visibility.Collapsed;
                    // The format is the text after the last dot, so "shot.png" gives "png". A name
                    // with no dot gives -1 + 1 = 0 and keeps the whole name.
                    this._advicePicFormat = this._advicePicPath.Substring(this._advicePicPath.LastIndexOf(".") + 1);
                    this._bufferbyte = new byte[(int) stream.Length];
                    int offset = 0;
                    int num2;
                    // i counts the bytes still unread. Each Read may return fewer bytes than
                    // asked, so the loop advances offset until the file is read or Read returns 0.
                    for (int i = (int) stream.Length; i > 0; i -= num2)
                    {
                        num2 = stream.Read(this._bufferbyte, offset, i);
                        if (num2 == 0)
                        {
                            break;
                        }
                        offset += num2;
                    }
                }
            }
        }

        private void OnCloseWindow()
        {
            base.Close();
        }

        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            this.FeedbackWaring.Visibility = Visibility.Hidden;
            string str = this.FeedbackTextBox.Text.Trim();
            // Checks run in order: content, then name, then contact. Only the first missing field
            // is reported.
            if (str == "")
            {
                this.FeedbackWaring.Visibility = Visibility.Visible;
            }
            else if (this.UserNameTextBox.Text == "")
            {
                this.TipInfo.Visibility = Visibility.Visible;
                this.TipInfo.Text = "请输入姓名";
            }
            else if (this.TelephoneNumTextBox.Text == "")
            {
                this.TipInfo.Visibility = Visibility.Visible;
                this.TipInfo.Text = "请输入联系方式";
            }
            else
            {
                // The name and contact are saved before sending, so they prefill the next dialog
                // even if submission fails.
                UserProfile userProfile = Elvidor.Config.ConfigService.UserProfile;
                userProfile.SetFeedbackUserName(this.UserNameTextBox.Text);
                userProfile.SetFeedbackContactInfo(this.TelephoneNumTextBox.Text);
                // Disabling the button keeps a second click from starting another submission while
                // this one runs.
                this.SubmitBtn.IsEnabled = false;
                this.SubmitBtn.Content = "正在提交";
                // The text is copied into locals here because WPF controls can only be read on the
                // UI thread and the task runs elsewhere.
                string fbContent = this.FeedbackTextBox.Text;
                string fbPhoneNum = this.TelephoneNumTextBox.Text;
                string fbUser = this.UserNameTextBox.Text;
                Task.Factory.StartNew(delegate {
                    try
                    {
                        string sTip;
                        bool feekbackSucceed = false;
                        FeedbackResult result = this.AdviceService(fbContent, fbPhoneNum, this._bufferbyte, this._advicePicFormat, fbUser);
                        switch (result)
                        {
                            case FeedbackResult.Succeed:
                                sTip = "提交成功，感谢您的反馈！";
                                feekbackSucceed = true;
                                break;

                            case FeedbackResult.BadInternetConnect:
                                sTip = "当前网络不给力，请稍后再尝试!";
                                feekbackSucceed = false;
                                break;

                            default:
                                sTip = "提交反馈失败: " + this._feedbackError;
                                feekbackSucceed = false;
                                break;
                        }
                        // Closing and showing the message both touch UI objects, so each is
                        // marshalled to the dispatcher thread. The dialog closes before the
                        // message box appears.
                        base.Dispatcher.Invoke(new Action(delegate {
                            this.Close();
                        }), new object[0]);
                        Thread.Sleep(1);
                        base.Dispatcher.Invoke(new Action(delegate {
                            MessageBoxUI.Show(null, sTip, "提示", MessageBoxButton.OK);
                            // Reports "OK" or "Failed" along with the phone number and user name
                            // joined together.
                            ModuleInterface.Action(0x2715, 1, 0, feekbackSucceed ? "OK" : "Failed", fbPhoneNum + fbUser);
                        }), new object[0]);
                    }
                    catch (Exception exception)
                    {
                        // Any exception inside the task is only logged, so nothing reaches the
                        // user.
                        _logger.Error(exception.Message);
                    }
                });
            }
        }
    }
}
