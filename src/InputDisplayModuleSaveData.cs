/*
 * Per-save-file data for the mod; it declares no fields of its own.
 */
namespace Celeste.Mod.InputDisplay;

public class InputDisplayModuleSaveData : EverestModuleSaveData {
}
