using System;

/// <summary>Вариант выбора в событии узла: подпись, верный ли ответ, реплика-итог и контракт.</summary>
[Serializable]
public class NodeEventChoice
{
    public string Label;
    public bool IsCorrect;
    public string ResultDialogueId;
    public RunContractSO Contract;
}
