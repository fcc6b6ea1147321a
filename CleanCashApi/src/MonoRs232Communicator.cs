/// <summary>
/// Rs232Communicator subclass adding nothing beyond a constructor that calls the base.
/// </summary>
public class MonoRs232Communicator : CleanCash.Api.Classes.Rs232Communicator
{
    public MonoRs232Communicator() : base()
    {
    }
}
