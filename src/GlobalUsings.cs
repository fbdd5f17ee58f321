global using Data;
