global using Data;
global using LimbaRun;
