using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Extensions.Templates {
  /// <summary>
  /// Базовый класс с уведомлением об изменении свойств.
  /// Публичных свойств не имеет: наследники читают свои публичные свойства как флаги и хранятся в JSON.
  /// </summary>
  public class PropertyChangedBase : INotifyPropertyChanged {

    public event PropertyChangedEventHandler PropertyChanged;

    private bool notifyStopped;

    protected virtual void RaisePropertyChanged([CallerMemberName] string propName = null) {
      if (!notifyStopped)
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }

    /// <summary>
    /// Приостановить уведомления
    /// </summary>
    public void StopNotifyChanged() {
      notifyStopped = true;
    }

    /// <summary>
    /// Возобновить уведомления и сообщить об изменении всех свойств
    /// </summary>
    public void ResumeNotifyChangedAndRaise() {
      notifyStopped = false;
      RaisePropertyChanged(string.Empty);
    }
  }
}
