/// <summary>Фаза игры, в которой звучит реплика. None — не задана.</summary>
public enum DialogueActivePhase
{
    None,
    OpeningMulligan,
    PlayerActive,
    DrawChoice,
    RewardChoice,
    ConcessionDecision,
    SectionPathChoice,
    EventChoice
}

/// <summary>Поле контекста, которое проверяет условие реплики.</summary>
public enum DialogueConditionField
{
    IsBossBattle,
    IntensityLevel,
    DemonSouls,
    PlayerSouls,
    TurnNumber,
    FirstMeetingThisRun,
    DemonRuleId,
    ActivePhase,
    ViewState,
    HintLevel,
    ExpectedAction,
    Payload
}

/// <summary>Сравнение в условии реплики.</summary>
public enum DialogueComparison
{
    Equals,
    NotEquals,
    Less,
    LessOrEqual,
    Greater,
    GreaterOrEqual
}
