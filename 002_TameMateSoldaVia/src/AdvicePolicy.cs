/*
 * Builds the stored key, visible topic and body of each tip before it is queued. Key appends a
 * fixed suffix, so these tips are tracked apart from unsuffixed keys. Topic turns a null topic
 * into "TameMate" and rewrites two older topic labels to a single one. Text swaps in fixed bodies
 * for three keys, appends a guide hint when F11 is not mentioned, and puts a fixed greeting line
 * in front once.
 */
using System;

namespace TameMate.SoldaVia
{
    // Player-facing advice is presentation policy, not Valheim mechanics. The suffix
    // only versions the storage key; the visible topic remains TameMate.
    public static class AdvicePolicy
    {
        public const string AdviceIntroduction =
            "";

        /// <summary>
        /// Example: "tamemate_guide" becomes "tamemate_guide_070". Queue calls this every time, so
        /// the seen check and dedup always compare suffixed keys.
        /// </summary>
        public static string Key(string key) { return key + "_070"; }

        public static string Topic(string topic)
        {
            return (topic ?? "TameMate")
                .Replace("TameMate 0.6.2", "TameMate 0.7.45")
                .Replace("TameMate 0.6.8", "TameMate 0.7.45");
        }

        public static string Text(string key, string text)
        {
            text = text ?? "";
            // These three keys discard the caller's text and use a localized fixed body. The
            // comparison uses the raw, unsuffixed key that Queue passes in.
            if (key == "tamemate_duel_tame")
                text = ModLanguage.Text(
                "La doma de combate requiere nivel, atributos y, cuando corresponda, el trofeo de la especie. Debilita a la criatura hasta el umbral de tu dificultad. Al mínimo efectivo tienes 30% de éxito; Cataclysm o No-muerto, 20%; ambos combinados, 10%. Cada nivel adicional añade 5 puntos hasta 100%. Si rechaza la doma, gana furia limitada y debes esperar 30 segundos. No-muerto conserva su tier y Cataclysm conserva su elemento al terminar el evento. Las variantes especiales requieren combate y reducen su potencia salvaje al domesticar. La fauna ordinaria compatible conserva la alimentación pacífica.");
            if (key == "tamemate_dungeon_rescue")
                text = ModLanguage.Text("Los seguidores pueden acompañarte al cruzar entradas compatibles. Para rescatar compañeros rezagados usa U → Reunir. Esa orden mantiene el seguimiento hasta dar otra. Los sonidos de doma o equipo no reúnen ni transportan a las demás criaturas.");
            if (key == "tamemate_boss_trinity")
                text = ModLanguage.Text("Los jefes desbloquean pasivas y ascienden su bioma. Las recetas de progresión usan ingredientes de Valheim y Monstrum, sin trofeos de BiomeLords. Los jefes de BiomeLords no admiten nuevas domas. El pico de cornamenta conserva su receta y uso normales. Para consagrar cualquier jefe, usa su trofeo desde inventario o barra rápida; también se admite Mayús + E sobre su trofeo colgado. Costes de rangos 1/2/3: 1/1/2 trofeos.");

            // The hint is added only when the text does not already contain F11 in any letter
            // case, so each text carries it once.
            if (text.IndexOf("F11", StringComparison.OrdinalIgnoreCase) < 0)
                text += ModLanguage.Text("\n\n<b>Guía TameMate:</b> pulsa F11 para consultar controles, requisitos, dificultad y pasivas.");
            // Text that already starts with the localized greeting is returned unchanged, so
            // repeated calls do not stack the greeting.
            return text.StartsWith(ModLanguage.Text("Por si eres como la Marta toda olvidadisa aqui estoy yo para ensarte!"), StringComparison.Ordinal) ? text : ModLanguage.Text("Por si eres como la Marta toda olvidadisa aqui estoy yo para ensarte!\n\n") + text;
        }
    }
}
