/*
 * Page texts are bindable properties here. Each setter goes through SetField, which raises
 * PropertyChanged with the caller's property name, so bound views update only when a value really
 * differs. Subclasses add their own properties the same way.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Toolbox.Installer.Common;

/// <summary>
/// The texts and visibilities that MainLayout shows for a page. HeaderText and DescriptionText
/// may hold "{0}", which MainLayout fills with WindowHeaderText.
/// </summary>
public class MainLayoutViewModel : INotifyPropertyChanged
{
  private string _windowHeaderText = "";
  private string _headerText = "";
  private string _descriptionText = "";
  private string _nextButtonText = "";
  private string _cancelButtonText = "";
  /// <summary>
  /// Only the Retry text has a non-empty default; the other texts stay empty until a page sets
  /// them.
  /// </summary>
  private string _retryButtonText = "Retry";
  /// <summary>
  /// Both visibilities start at the enum's zero value, Visible, so the secondary content and the
  /// logo show unless a page hides them.
  /// </summary>
  private Visibility _secondaryContentVisibility;
  private Visibility _logoVisibility;

  public event PropertyChangedEventHandler? PropertyChanged;

  public string WindowHeaderText
  {
    get => _windowHeaderText;
    set => SetField(ref _windowHeaderText, value);
  }

  public string HeaderText
  {
    get => _headerText;
    set => SetField(ref _headerText, value);
  }

  public string DescriptionText
  {
    get => _descriptionText;
    set => SetField(ref _descriptionText, value);
  }

  public string NextButtonText
  {
    get => _nextButtonText;
    set => SetField(ref _nextButtonText, value);
  }

  public string CancelButtonText
  {
    get => _cancelButtonText;
    set => SetField(ref _cancelButtonText, value);
  }

  public string RetryButtonText
  {
    get => _retryButtonText;
    set => SetField(ref _retryButtonText, value);
  }

  public Visibility SecondaryContentVisibility
  {
    get => _secondaryContentVisibility;
    set => SetField(ref _secondaryContentVisibility, value);
  }

  public Visibility LogoVisibility
  {
    get => _logoVisibility;
    set => SetField(ref _logoVisibility, value);
  }

  /// <summary>
  /// Stores the value and notifies the views; an equal value changes nothing.
  /// </summary>
  protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
  {
    // Strings compare by value, so setting HeaderText to "Install" twice raises only one event.
    if (EqualityComparer<T>.Default.Equals(field, value))
      return false;

    field = value;
    // With no subscribers nothing is raised; in HeaderText's setter propertyName is "HeaderText".
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    return true;
  }
}
