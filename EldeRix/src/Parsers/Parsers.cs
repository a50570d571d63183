namespace EldeRix.Parsers
{
    // Пространство имен подключается сообщениями Surgard; своих типов в нем нет.
}
