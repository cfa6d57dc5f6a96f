/*
 * What happened to a quest, as reported through QuestEvents, and the handler type that receives it.
 */
namespace SmartQuestGenerator
{
    public enum QuestEventType
    {
        TaskCreated,
        TaskCompleted,
        TaskFailed
    }

    public delegate void QuestEventHandler(QuestEventArgs args);
}
