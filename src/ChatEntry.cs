namespace KORA
{
    // One line of the chat log: the pilot's lines are Who "나", KORA's are "KORA".
    public class ChatEntry
    {
        public readonly string Who;
        public readonly string Text;

        public ChatEntry(string who, string text)
        {
            Who = who;
            Text = text;
        }
    }
}
