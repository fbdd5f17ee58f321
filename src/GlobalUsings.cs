global using Data;
global using LimbaRun;
global using Emotion = Data.DialogueEmotion;
