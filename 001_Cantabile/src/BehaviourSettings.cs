/// <summary>
/// Holds one integer setting, configurable under the key savedBehaviour.
/// </summary>
public class BehaviourSettings
{
    [Configurable("savedBehaviour")]
    public int SavedBehaviour = 0xFFF;
}
