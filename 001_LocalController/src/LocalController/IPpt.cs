/// <summary>
/// Contract for reading the current PptState and running actions named by strings, each returning a
/// string.
/// </summary>
public interface IPpt
{
    PptState GetState();
    string Do(string action);
}
