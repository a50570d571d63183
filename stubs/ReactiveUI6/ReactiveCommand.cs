// Stand-in for the ReactiveUI 6 members that IxriRo uses and that no served ReactiveUI has:
// ReactiveCommand<T> (a command that is also an observable of its parameters),
// ReactiveCommand.Create() / Create(IObservable<bool>) and IReactiveDerivedList<T>.
// Written from IxriRo's callers; compiled into IxriRo on top of ReactiveUI 20.1.1 + System.Reactive,
// which provide the rest (WhenAny, WhenAnyValue). Declaring ReactiveUI.ReactiveCommand here hides
// the package's static class of that name inside IxriRo (warning CS0436).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows.Input;

namespace ReactiveUI
{
    /// <summary>
    /// Command whose Execute pushes its parameter to the subscribers, synchronously on the calling
    /// thread. CanExecute is the latest value of the canExecute observable (true without one);
    /// CanExecuteChanged is raised on the thread that created the command.
    /// </summary>
    public class ReactiveCommand<T> : IObservable<T>, ICommand, IDisposable
    {
        private readonly Subject<T> _executed = new Subject<T>();
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly IDisposable _canExecuteSubscription;
        private bool _canExecute;

        public event EventHandler CanExecuteChanged;

        public ReactiveCommand(IObservable<bool> canExecute = null)
        {
            _canExecute = canExecute == null;
            if (canExecute != null)
                _canExecuteSubscription = canExecute.Subscribe(SetCanExecute);
        }

        private void SetCanExecute(bool value)
        {
            if (_canExecute == value)
                return;
            _canExecute = value;
            if (_context == null || _context == SynchronizationContext.Current)
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            else
                _context.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
        }

        public bool CanExecute(object parameter) => _canExecute;

        public void Execute(object parameter)
        {
            _executed.OnNext(parameter is T p ? p : default(T));
        }

        public IDisposable Subscribe(IObserver<T> observer) => _executed.Subscribe(observer);

        public void Dispose()
        {
            _canExecuteSubscription?.Dispose();
            _executed.Dispose();
        }
    }

    /// <summary>
    /// Factory of ReactiveUI 6: commands with an object parameter.
    /// </summary>
    public static class ReactiveCommand
    {
        public static ReactiveCommand<object> Create(IObservable<bool> canExecute = null) => new ReactiveCommand<object>(canExecute);
    }

    /// <summary>
    /// Read-only list derived from a source collection, following its changes.
    /// </summary>
    public interface IReactiveDerivedList<out T> : IReadOnlyList<T>, INotifyCollectionChanged, IDisposable
    {
    }
}
