using System;

namespace Extensions.Templates {
  /// <summary>
  /// Отметка: свойства класса (или свойство) уведомляют об изменении
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
  public class MagicAttribute : Attribute { }

  /// <summary>
  /// Отметка: свойство (или класс) не уведомляет об изменении
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
  public class NoMagicAttribute : Attribute { }
}
