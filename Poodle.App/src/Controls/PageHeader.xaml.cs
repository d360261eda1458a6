/*
 * Code-behind for a header control that carries a title, an optional subtitle, an actions slot and
 * a back-button switch. It also derives two values, BackVisibility and TitleMargin, which the
 * control sets itself. Refresh computes both from ShowBack and the Layout value. It runs in the
 * constructor and again whenever ShowBack or Layout changes. Layout follows the "Nav.Persistent"
 * resource, so the header updates when that resource resolves or is replaced.
 */
using System.Windows;
using System.Windows.Controls;

namespace Poodle.App.Controls;

//
// 页头 —— 返回 + 标题 + 可选操作区。
//   <PageHeader Title="..." Subtitle="..." ShowBack="False">
//     <PageHeader.Actions>...</PageHeader.Actions>
//   </PageHeader>
//
public partial class PageHeader : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(PageHeader),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(PageHeader));

    public static readonly DependencyProperty ActionsProperty =
        DependencyProperty.Register(nameof(Actions), typeof(object), typeof(PageHeader));

    /// <summary>
    /// Defaults to true, and any change reruns Refresh so the back button and the title margin stay
    /// in step.
    /// </summary>
    public static readonly DependencyProperty ShowBackProperty =
        DependencyProperty.Register(nameof(ShowBack), typeof(bool), typeof(PageHeader),
            new PropertyMetadata(true, delegate (DependencyObject d, DependencyPropertyChangedEventArgs _) { ((PageHeader)d).Refresh(); }));

    //
    // 布局 —— 由 App 从 Layout.Nav 推下来。返回按钮只在页面栈里（没有侧栏、或
    // Persistent 时的详情页）显示，标题随之收拢。
    //
    private static readonly DependencyProperty LayoutProperty =
        DependencyProperty.Register(nameof(Layout), typeof(object), typeof(PageHeader),
            new PropertyMetadata(null, delegate (DependencyObject d, DependencyPropertyChangedEventArgs _) { ((PageHeader)d).Refresh(); }));

    /// <summary>
    /// Collapsed here matches the left margin of 0 that TitleMargin starts with below.
    /// </summary>
    public static readonly DependencyProperty BackVisibilityProperty =
        DependencyProperty.Register(nameof(BackVisibility), typeof(Visibility), typeof(PageHeader),
            new PropertyMetadata(Visibility.Collapsed));

    public static readonly DependencyProperty TitleMarginProperty =
        DependencyProperty.Register(nameof(TitleMargin), typeof(Thickness), typeof(PageHeader),
            new PropertyMetadata(new Thickness(0, 0, 16, 0)));

    public PageHeader()
    {
        InitializeComponent();
        // A dynamic resource reference, not a one-time read: each later change to the resource
        // goes through the Layout change callback.
        SetResourceReference(LayoutProperty, "Nav.Persistent");
        Refresh();
    }

    public object Layout
    {
        get => GetValue(LayoutProperty);
        set => SetValue(LayoutProperty, value);
    }

    public Visibility BackVisibility
    {
        get => (Visibility)GetValue(BackVisibilityProperty);
        private set => SetValue(BackVisibilityProperty, value);
    }

    public Thickness TitleMargin
    {
        get => (Thickness)GetValue(TitleMarginProperty);
        private set => SetValue(TitleMarginProperty, value);
    }

    private void Refresh()
    {
        // The back button is hidden whenever Layout holds Visibility.Visible, even with ShowBack
        // true. For example, ShowBack true with Layout null or Collapsed gives Visible and a left
        // margin of 10. ShowBack true with Layout Visible gives Collapsed and a left margin of 0.
        bool showBack = ShowBack && !(GetValue(LayoutProperty) is Visibility v && v == Visibility.Visible);
        BackVisibility = showBack ? Visibility.Visible : Visibility.Collapsed;
        // The extra 10 on the left makes room for the back button only while it is shown. The
        // right margin stays 16 in both cases.
        TitleMargin = showBack ? new Thickness(10, 0, 16, 0) : new Thickness(0, 0, 16, 0);
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Subtitle { get => (string?)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public object? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }
    public bool ShowBack { get => (bool)GetValue(ShowBackProperty); set => SetValue(ShowBackProperty, value); }
}
