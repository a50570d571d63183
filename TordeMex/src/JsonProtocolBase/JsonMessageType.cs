namespace JsonProtocolBase.JsonMessages
{
    /// <summary>
    /// Вид сообщения. Тождество - сам статический экземпляр; пустое имя заполняет JsonMessageTypesLoader
    /// по имени статического поля. На проводе передаётся имя.
    /// </summary>
    public class JsonMessageType
    {
        public JsonMessageType(string name)
        {
            Name = name;
        }

        public string Name { get; internal set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Сообщение, которое ищет JsonMessageTypesLoader (класс с открытым свойством MsgType вида JsonMessageType).
    /// </summary>
    public interface IJsonMessage
    {
        void SetStaticWeight(int w);
        int GetStaticWeight();
    }

    /// <summary>
    /// Предполагаемая длина массива для оценки размера сообщения. Только метаданные: массивы не обрезаются и не дополняются.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Property)]
    public sealed class ArrayLengthPropertyAttribute : System.Attribute
    {
        public ArrayLengthPropertyAttribute(int length)
        {
            Length = length;
        }

        public int Length { get; }
    }
}
