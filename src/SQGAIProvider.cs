/*
 * The language-model services the settings offer; None turns requests off.
 */
namespace SmartQuestGenerator
{
    public enum SQGAIProvider
    {
        None,
        SiliconFlow,
        Local,
        Custom
    }
}
