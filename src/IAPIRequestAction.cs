/// <summary>
/// What a REST API or device request asks the studio to do, run later on the frame thread.
/// </summary>
public interface IAPIRequestAction
{
    void Excecute();
}
