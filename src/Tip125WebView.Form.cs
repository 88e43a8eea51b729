/*
 * Builds the JavaScript that reads and drives the Autoprovisionamento form. FormHelpers defines
 * control lookup (each control found by one of its known element ids), a read function that turns
 * the form into a plain object, and select and checkbox functions that change controls through
 * input and change events or a real click. FormScript wraps these helpers and a caller's action
 * into one immediately invoked function, so every execution defines the helpers anew and keeps no
 * state between calls. read returns null until the page is on the update view with every required
 * control present and protocol and auth selected, which fits callers that poll it through WaitFor.
 */
namespace BriviNor;

internal sealed partial class Tip125WebView
{
    /// <summary>
    /// Helpers placed before every script that drives the Autoprovisionamento form:
    /// control lookup, reading the form into an object, and changing selects and
    /// checkboxes the way a technician's click does.
    /// </summary>
    private const string FormHelpers =
        """
        const find = (...ids) => ids.map(id => document.getElementById(id)).find(Boolean);
        const elements = {
          enabled: find("update_enable_config"),
          protocol: find("update_protocol"),
          server: find("update_url_server"),
          path: find("update_path"),
          auth: find("update_auth_type", "update_authType"),
          username: find("update_username", "update_user_name"),
          password: find("update_password"),
          onBoot: find("update_turn_on")
        };
        const schedule = {
          repeat: find("update_repeat"),
          interval: find("update_interval"),
          weekly: find("update_weekly"),
          beginHour: find("update_begin_hour"),
          beginMinutes: find("update_begin_minutes"),
          endHour: find("update_end_hour"),
          endMinutes: find("update_end_minutes"),
          sunday: find("update_weekly_sunday"),
          monday: find("update_weekly_monday"),
          tuesday: find("update_weekly_tuesday"),
          wednesday: find("update_weekly_wednesday"),
          thursday: find("update_weekly_thursday"),
          friday: find("update_weekly_friday"),
          saturday: find("update_weekly_saturday")
        };
        const normalized = (label) => {
          const key = label.trim().toLowerCase().normalize("NFD").replace(/[\u0300-\u036f]/g, "").replace(/\s+/g, "");
          return key === "macaddress" || key === "enderecomac" ? "mac"
            : key === "nenhum" || key === "none" ? "none" : key === "usuarioesenha" ? "username" : key;
        };
        const selected = (element) => element.options?.[element.selectedIndex]?.textContent;
        const read = () => {
          if (location.hash !== "#/update" || Object.values(elements).some(element => !element)) return null;
          if (!selected(elements.protocol) || !selected(elements.auth)) return null;
          if (["repeat", "weekly"].some(key => schedule[key] && schedule[key].type !== "checkbox")) return null;
          const fields = [...Object.entries(elements), ...Object.entries(schedule).filter(([, el]) => el)];
          return Object.fromEntries(fields.map(([key, el]) => {
            if (el.type === "checkbox") return [key, el.checked];
            if (key === "protocol" || key === "auth") return [key, normalized(selected(el))];
            return [key, el.value];
          }));
        };
        const events = (element) => {
          element.dispatchEvent(new Event("input", { bubbles: true }));
          element.dispatchEvent(new Event("change", { bubbles: true }));
        };
        const select = (element, value) => {
          if (normalized(selected(element) || "") === value) return true;
          const option = [...element.options].find(o => normalized(o.textContent) === value);
          if (!option || element.disabled) return false;
          element.value = option.value;
          events(element);
          return true;
        };
        const checkbox = (element, value) => {
          if (element.checked === value) return true;
          if (element.disabled) return false;
          element.click();
          return element.checked === value;
        };
        """;

    /// <summary>
    /// The action runs after the helpers and must end in a return statement, such as "return
    /// read();", to produce a result. Select labels are normalized by removing accents and
    /// whitespace: a label like "Usuário e Senha" becomes "usuarioesenha", which maps to
    /// "username", and "None" or "Nenhum" becomes "none".
    /// </summary>
    private static string FormScript(string action) =>
        "(() => {\n" + FormHelpers + "\n" + action + "\n})()";
}
