using System;
using System.ComponentModel;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;

#nullable enable

namespace PaceMateApp.ViewModels;

/// <summary>
/// One row of an overlay's settings, bound to the AppSettings property its descriptor names.
/// A change of that property made elsewhere (another row, the layout editor, a loaded file) or
/// of the language reaches the row through <see cref="OnValueChangedExternally"/>.
/// </summary>
public abstract class SettingRowViewModel : ObservableObject, IDisposable
{
    public SettingDescriptor Descriptor { get; }
    public AppSettings Settings { get; }

    /// <summary>The bound settings property; null for label-only rows.</summary>
    public PropertyInfo? Property { get; }

    protected SettingRowViewModel(SettingDescriptor descriptor, AppSettings settings)
    {
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        if (!string.IsNullOrEmpty(descriptor.PropertyName))
        {
            Property = typeof(AppSettings).GetProperty(descriptor.PropertyName);
            if (Property == null)
                Log.Warn($"[SettingRow] Einstellung '{descriptor.PropertyName}' gibt es nicht.");
        }
        Settings.PropertyChanged += OnSettingsPropertyChanged;
        AppTexts.Subscribe(OnLanguageChanged);
    }

    /// <summary>The row's text from its label key; the key itself where no text is defined.</summary>
    public string Label => Res(Descriptor.LabelKey, Descriptor.LabelKey);

    protected static string Res(string key, string fallback) => AppTexts.Get(key, fallback);

    /// <summary>The bound value or the language changed from elsewhere; rows refresh what they show.</summary>
    protected virtual void OnValueChangedExternally() { }

    private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Property != null && e.PropertyName == Property.Name)
            OnValueChangedExternally();
    }

    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(Label));
        OnValueChangedExternally();
    }

    public virtual void Dispose()
    {
        Settings.PropertyChanged -= OnSettingsPropertyChanged;
        AppTexts.Unsubscribe(OnLanguageChanged);
        GC.SuppressFinalize(this);
    }
}
