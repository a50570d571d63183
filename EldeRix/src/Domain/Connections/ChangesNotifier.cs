using System;

namespace EldeRix.Domain.Connections
{
    /// <summary>
    /// Передает изменения (добавление, удаление, изменение элемента с ключом T) всем подписчикам.
    /// </summary>
    public class ChangesNotifier<T>
    {
        public event Action<NotifyTypes, T> Changed;

        public void Notify(NotifyTypes type, T item)
        {
            Changed?.Invoke(type, item);
        }
    }
}
