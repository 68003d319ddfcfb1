// Interface to be used to define DisplayMessage function
namespace DALVIRO
{
    /// <summary>
    /// Contract for printing usage text for a given program display name.
    /// </summary>
    internal interface IMessage
    {
        void DisplayMessage(string ProgramName);
    }
}
