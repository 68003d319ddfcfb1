// Interface to be used to define diplayMessage function
namespace DALVIRO
{
    internal interface IMessage
    {
        void DisplayMessage(string ProgramName);
    }
}
