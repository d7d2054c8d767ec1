/*
 * Names the two kinds of input direction: movement and dash.
 */
namespace Celeste.Mod.InputDisplay.Config;

public enum InputDirectionType {
    Movement,
    Dash
}
