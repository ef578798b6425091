/*
 * Shows a small assignment notice that slides in at the bottom-right of the work area and closes
 * itself after 12 seconds. Clicking the toast raises ViewRequested with the assignment and then
 * closes it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SmartClassroom.Display.Models;

namespace SmartClassroom.Display;

public partial class AssignmentToastWindow : Window
{
    private readonly AssignmentDto _assignment;
    private readonly DispatcherTimer _closeTimer;

    public event EventHandler<AssignmentDto>? ViewRequested;

    public AssignmentToastWindow(AssignmentDto assignment)
    {
        InitializeComponent();
        _assignment = assignment;
        _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        _closeTimer.Tick += (_, _) => { _closeTimer.Stop(); Close(); };
        TitleText.Text = assignment.Title;
        DueText.Text = assignment.DueText;
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            // Starts just past the right edge of the work area, then animates Left over 280 ms
            // until the toast sits 18 units in from the right and bottom edges.
            Top = area.Bottom - Height - 18;
            Left = area.Right;
            BeginAnimation(LeftProperty, new DoubleAnimation(area.Right, area.Right - Width - 18, TimeSpan.FromMilliseconds(280)) { EasingFunction = new QuadraticEase() });
            _closeTimer.Start();
        };
        // Stops the countdown if the toast is closed earlier by a click.
        Closed += (_, _) => _closeTimer.Stop();
    }

    private void Toast_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ViewRequested?.Invoke(this, _assignment);
        Close();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        Close();
    }
}
