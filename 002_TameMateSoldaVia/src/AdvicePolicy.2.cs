/*
 * Normalises tip data before it is queued: keys get a fixed suffix, and older version labels in
 * topics become the current one. Three known keys get fixed replacement bodies. Every body gets a
 * guide footer unless it already mentions the key name, plus a shared introduction line.
 */
namespace TameMate.SoldaVia
{
    public static class AdvicePolicy
    {
        public const string AdviceIntroduction = "Por si eres como la Marta toda olvidadisa aqui estoy yo para ensarte!";
        public static string Key(string key)
        {
            // Queue and Deliver compare only this tagged form, and the Raven key prefix check
            // still matches because the suffix is appended.
            return key + "_070";
        }
        public static string Topic(string topic)
        {
            // A null topic falls back to the plain mod name before the version replacements run.
            return (topic ?? "TameMate").Replace("TameMate 0.6.2", "TameMate 0.7.0")
                .Replace("TameMate 0.6.8", "TameMate 0.7.0");
        }
        public static string Text(string key, string text)
        {
            text = text ?? "";
            // These three keys discard the caller's text entirely; the match is on the untagged
            // key.
            if (key == "tamemate_duel_tame")
                text = "La doma de combate requiere nivel, atributos y, cuando corresponda, el trofeo de la especie. Debilita a la criatura hasta el umbral de tu dificultad. Al mínimo efectivo tienes 30% de éxito; Cataclysm o No-muerto, 20%; ambos combinados, 10%. Cada nivel adicional añade 5 puntos hasta 100%. Si rechaza la doma, gana furia limitada y debes esperar 30 segundos. No-muerto conserva su tier y Cataclysm conserva su elemento al terminar el evento. Las variantes especiales requieren combate y reducen su potencia salvaje al domesticar. La fauna ordinaria compatible conserva la alimentación pacífica.";
            if (key == "tamemate_dungeon_rescue")
                text = "Los seguidores pueden acompañarte al cruzar entradas compatibles. Para rescatar compañeros rezagados usa U → Reunir. Esa orden mantiene el seguimiento hasta dar otra. Los sonidos de doma o equipo no reúnen ni transportan a las demás criaturas.";
            if (key == "tamemate_boss_trinity")
                text = "Los jefes desbloquean pasivas y ascienden su bioma. Las recetas de progresión usan ingredientes de Valheim y Monstrum, sin trofeos de BiomeLords. Los jefes de BiomeLords no admiten nuevas domas. El pico de cornamenta conserva su receta y uso normales. Para consagrar: vanilla, trofeo colgado y Mayús + E; Monstrum, BiomeLords y Jörmungandr, trofeo desde inventario o barra rápida. Costes de rangos 1/2/3: 1/1/2 trofeos.";
            // Case-insensitive search, so the footer is appended only when the body does not
            // already mention F11.
            if (text.IndexOf("F11", System.StringComparison.OrdinalIgnoreCase) < 0)
                text += "\n\n<b>Guía TameMate:</b> pulsa F11 para consultar controles, requisitos, dificultad y pasivas.";
            // The ordinal prefix check keeps the introduction from being doubled; an empty body
            // yields the introduction plus the footer.
            return text.StartsWith(AdviceIntroduction, System.StringComparison.Ordinal) ? text
                : AdviceIntroduction + "\n\n" + text;
        }
    }
}
