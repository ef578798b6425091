/*
 * Shows one assignment's details read-only, with fallback text for an empty description and a web
 * button only when a URL is present.
 */
using System.Diagnostics;
using System.Windows;
using SmartClassroom.Display.Models;

namespace SmartClassroom.Display;

public partial class AssignmentDetailWindow : Window
{
    private readonly AssignmentDto _assignment;

    public AssignmentDetailWindow(AssignmentDto assignment)
    {
        InitializeComponent();
        _assignment = assignment;
        TitleText.Text = assignment.Title;
        DueText.Text = assignment.DueText;
        AttachmentText.Text = string.IsNullOrWhiteSpace(assignment.AttachmentName) ? "" : "附件：" + assignment.AttachmentName;
        ContentText.Text = string.IsNullOrWhiteSpace(assignment.Content) ? "老师未填写作业说明。" : assignment.Content;
        OpenWebButton.Visibility = string.IsNullOrWhiteSpace(assignment.Url) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OpenWebButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Only absolute http or https URLs are opened, through the shell so the system's default
        // handler launches them; any other value is ignored without a message.
        if (Uri.TryCreate(_assignment.Url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
