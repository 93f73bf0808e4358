"""Stand-in for the Windows host that VPN Guardian drives, for machines without Windows.

One JSON state file in the folder named by WINDOWS_HOST_STATE (made on first use from
stubs/windows-host.json) holds adapters, firewall profiles and rules, DoH entries, services,
scheduled tasks, certificates and signed files. powershell.exe, netsh.exe, sc.exe and schtasks.exe
in this folder compute every answer from it; stubs/README.md lists the commands they take.
"""
import fcntl
import hashlib
import json
import os
import re
import shlex
import signal
import subprocess
import sys
import time

DEFAULT_STATE = os.path.join(os.path.dirname(os.path.dirname(os.path.realpath(__file__))), "windows-host.json")
# Windows PowerShell 5.1's ConvertTo-Json writes enums as their numbers.
ACTION_CODES = {"notconfigured": 0, "allow": 2, "block": 4}
ACTION_NAMES = {"notconfigured": "NotConfigured", "allow": "Allow", "block": "Block"}
SIGNATURE_VALID, SIGNATURE_NOT_SIGNED, SIGNATURE_HASH_MISMATCH = 0, 2, 3
NO_SUCH_INTERFACE = "The filename, directory name, or volume label syntax is incorrect."


class HostError(Exception):
    def __init__(self, message, code=1):
        Exception.__init__(self, message)
        self.code = code


class Host:
    def __init__(self, state, folder):
        self.state = state
        self.folder = folder
        self.out = []
        self.stopping = []

    def adapter(self, name):
        for adapter in self.state["adapters"]:
            if adapter["name"].lower() == (name or "").lower():
                return adapter
        raise HostError(NO_SUCH_INTERFACE)

    def service(self, name):
        for service in self.state["services"]:
            if service["name"].lower() == name.lower():
                refresh_service(service)
                return service
        raise HostError("[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.", 1060)


def main(tool, args):
    folder = os.environ.get("WINDOWS_HOST_STATE")
    if not folder:
        sys.stderr.write(tool + ": WINDOWS_HOST_STATE names no folder for the Windows host state\n")
        return 1
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, "state.lock"), "w") as lock:
        fcntl.flock(lock, fcntl.LOCK_EX)
        path = os.path.join(folder, "windows-host-state.json")
        with open(path if os.path.exists(path) else DEFAULT_STATE) as handle:
            host = Host(json.load(handle), folder)
        code = 0
        try:
            TOOLS[tool](host, list(args))
        except HostError as error:
            sys.stderr.write(str(error) + "\n")
            code = error.code
        with open(path + ".tmp", "w") as handle:
            json.dump(host.state, handle, indent=1)
        os.replace(path + ".tmp", path)
    for pid in host.stopping:
        wait_for_exit(pid)
    sys.stdout.write("".join(line + "\n" for line in host.out))
    return code


# ---------------------------------------------------------------- netsh.exe

def netsh(host, args):
    words = [arg.lower() for arg in args if "=" not in arg]
    options = dict((arg.split("=", 1)[0].lower(), arg.split("=", 1)[1]) for arg in args if "=" in arg)
    if words == ["interface", "show", "interface"]:
        host.out += ["", "Admin State    State          Type             Interface Name",
                     "-" * 73]
        for adapter in host.state["adapters"]:
            state = "Connected" if adapter["connected"] else "Disconnected"
            host.out.append("%-15s%-15s%-17s%s" % (adapter["admin"], state, adapter["type"], adapter["name"]))
        host.out.append("")
    elif words == ["interface", "set", "interface"]:
        adapter = host.adapter(options.get("name"))
        enabled = options.get("admin", "").lower() == "enabled"
        adapter["admin"] = "Enabled" if enabled else "Disabled"
        adapter["connected"] = enabled
    elif words == ["interface", "ipv4", "show", "dnsservers"]:
        adapter = host.adapter(options.get("name"))
        servers = adapter["dhcpDns"] if adapter["dnsMode"] == "dhcp" else adapter["staticDns"]
        label = "DNS servers configured through DHCP:" if adapter["dnsMode"] == "dhcp" else "Statically Configured DNS Servers:"
        host.out += ["", 'Configuration for interface "%s"' % adapter["name"], "    %-38s%s" % (label, servers[0] if servers else "None")]
        host.out += [" " * 42 + server for server in servers[1:]]
        host.out += ["    %-38s%s" % ("Register with which suffix:", "Primary only"), ""]
    elif words == ["interface", "ipv4", "set", "dnsservers"]:
        adapter = host.adapter(options.get("name"))
        if options.get("source", "").lower() == "dhcp":
            adapter["dnsMode"], adapter["staticDns"] = "dhcp", []
        else:
            address = options.get("address", "none")
            adapter["dnsMode"], adapter["staticDns"] = "static", [] if address.lower() == "none" else [address]
    elif words == ["interface", "ipv4", "add", "dnsservers"]:
        adapter = host.adapter(options.get("name"))
        if options["address"] in adapter["staticDns"]:
            raise HostError("The object already exists.")
        adapter["dnsMode"] = "static"
        adapter["staticDns"].insert(int(options.get("index", len(adapter["staticDns"]) + 1)) - 1, options["address"])
    elif words == ["dns", "show", "encryption"]:
        for entry in host.state["dohEntries"]:
            host.out += ["", "Encryption settings for " + entry["server"], "-" * 70,
                         "DNS-over-HTTPS template           : " + entry["template"],
                         "Auto-upgrade                      : " + entry["autoupgrade"],
                         "UDP-fallback                      : " + entry["udpfallback"]]
        host.out.append("")
    elif words == ["dns", "add", "encryption"]:
        if any(entry["server"] == options["server"] for entry in host.state["dohEntries"]):
            raise HostError("The object already exists.")
        host.state["dohEntries"].append({"server": options["server"], "template": options["dohtemplate"],
                                         "autoupgrade": options.get("autoupgrade", "no"), "udpfallback": options.get("udpfallback", "yes")})
    elif words == ["dns", "delete", "encryption"]:
        kept = [entry for entry in host.state["dohEntries"] if entry["server"] != options.get("server")]
        if len(kept) == len(host.state["dohEntries"]):
            raise HostError("Element not found.")
        host.state["dohEntries"] = kept
    else:
        raise HostError("The following command was not found: " + " ".join(args))


# ---------------------------------------------------------------- sc.exe

def sc_options(args):
    options = {}
    for index, arg in enumerate(args):
        if arg.endswith("=") and index + 1 < len(args):
            options[arg[:-1].lower()] = args[index + 1]
    return options


def process_alive(pid):
    try:
        with open("/proc/%d/stat" % pid) as handle:
            status = handle.read().rsplit(")", 1)[1].split()[0]
        with open("/proc/%d/cmdline" % pid, "rb") as handle:
            return status != "Z" and b"mono-service" in handle.read()
    except (OSError, IndexError):
        return False


def refresh_service(service):
    if service.get("pid") and not process_alive(service["pid"]):
        service["state"], service["pid"] = "STOPPED", None


def service_block(service, state=None):
    code = {"STOPPED": 1, "START_PENDING": 2, "STOP_PENDING": 3, "RUNNING": 4}
    state = state or service["state"]
    return ["", "SERVICE_NAME: " + service["name"], "DISPLAY_NAME: " + service.get("displayName", service["name"]),
            "        TYPE               : 10  WIN32_OWN_PROCESS",
            "        STATE              : %d  %s" % (code[state], state),
            "        WIN32_EXIT_CODE    : 0  (0x0)", "        SERVICE_EXIT_CODE  : 0  (0x0)",
            "        CHECKPOINT         : 0x0", "        WAIT_HINT          : 0x0"]


def start_service(host, service):
    """A binPath naming a Windows program (drive letter) that this machine lacks is only recorded
    as running; a .exe on this machine runs under mono-service, in the background."""
    if re.match(r'^"?[A-Za-z]:\\', service["binPath"]):
        service["state"] = "RUNNING"
        return
    argv = shlex.split(service["binPath"])
    if not os.path.isfile(argv[0]):
        raise HostError("[SC] StartService FAILED 2:\n\nThe system cannot find the file specified.", 2)
    folder = os.path.join(host.folder, "services")
    os.makedirs(folder, exist_ok=True)
    lock_path = os.path.join(folder, service["name"] + ".lock")
    if os.path.exists(lock_path):
        os.remove(lock_path)
    with open(os.path.join(folder, service["name"] + ".log"), "ab") as log:
        process = subprocess.Popen(["mono-service", "--debug", "-l:" + lock_path, argv[0]] + argv[1:],
                                   stdin=subprocess.DEVNULL, stdout=log, stderr=subprocess.STDOUT,
                                   cwd=os.path.dirname(argv[0]), start_new_session=True)
    service["state"], service["pid"] = "RUNNING", process.pid


def stop_service(host, service):
    """Ends a mono-service process with SIGTERM, so the service's OnStop runs. sc.exe waits for it
    to exit (SIGKILL after 20 s) only after releasing the state lock, so that the service's own
    calls to these tools can finish meanwhile."""
    pid = service.get("pid")
    if pid and process_alive(pid):
        os.kill(pid, signal.SIGTERM)
        host.stopping.append(pid)
    service["state"], service["pid"] = "STOPPED", None


def wait_for_exit(pid):
    deadline = time.time() + 20
    while process_alive(pid) and time.time() < deadline:
        time.sleep(0.1)
    if process_alive(pid):
        os.kill(pid, signal.SIGKILL)


def sc(host, args):
    verb = args[0].lower() if args else ""
    options = sc_options(args[1:])
    if verb == "query" and options.get("type", "").lower() == "service" and options.get("state", "").lower() == "all":
        for service in host.state["services"]:
            refresh_service(service)
            host.out += service_block(service)
        host.out.append("")
        return
    if verb not in ("create", "config", "start", "stop", "delete") or len(args) < 2:
        raise HostError("[SC] unknown command: " + " ".join(args), 1639)
    name = args[1]
    if verb == "create":
        if any(service["name"].lower() == name.lower() for service in host.state["services"]):
            raise HostError("[SC] CreateService FAILED 1073:\n\nThe specified service already exists.", 1073)
        host.state["services"].append({"name": name, "displayName": options.get("displayname", name), "state": "STOPPED",
                                       "binPath": options["binpath"], "startType": options.get("start", "demand").lower()})
        host.out.append("[SC] CreateService SUCCESS")
        return
    service = host.service(name)
    if verb == "config":
        for key, field in (("binpath", "binPath"), ("displayname", "displayName"), ("start", "startType")):
            if key in options:
                service[field] = options[key].lower() if key == "start" else options[key]
        host.out.append("[SC] ChangeServiceConfig SUCCESS")
    elif verb == "start":
        if service["state"] == "RUNNING":
            raise HostError("[SC] StartService FAILED 1056:\n\nAn instance of the service is already running.", 1056)
        start_service(host, service)
        host.out += service_block(service, "START_PENDING")
    elif verb == "stop":
        if service["state"] != "RUNNING":
            raise HostError("[SC] ControlService FAILED 1062:\n\nThe service has not been started.", 1062)
        host.out += service_block(service, "STOP_PENDING")
        stop_service(host, service)
    else:
        stop_service(host, service)
        host.state["services"].remove(service)
        host.out.append("[SC] DeleteService SUCCESS")


# ---------------------------------------------------------------- schtasks.exe

def schtasks(host, args):
    options = {}
    for index, arg in enumerate(args):
        if arg.startswith("/"):
            value = args[index + 1] if index + 1 < len(args) and not args[index + 1].startswith("/") else True
            options[arg[1:].lower()] = value
    name = options.get("tn")
    task = next((task for task in host.state["tasks"] if task["TaskName"].lower() == str(name).lower()), None)
    if "create" in options:
        if task is not None and "f" not in options:
            raise HostError("ERROR: Cannot create a file when that file already exists.")
        if task is not None:
            host.state["tasks"].remove(task)
        host.state["tasks"].append({"TaskName": name, "Schedule": options.get("sc"), "RunLevel": options.get("rl"), "TaskToRun": options.get("tr")})
        host.out.append('SUCCESS: The scheduled task "%s" has successfully been created.' % name)
    elif ("delete" in options or "query" in options) and task is None:
        raise HostError("ERROR: The system cannot find the file specified.")
    elif "delete" in options:
        host.state["tasks"].remove(task)
        host.out.append('SUCCESS: The scheduled task "%s" was successfully deleted.' % name)
    elif "query" in options:
        host.out += ["", "Folder: \\", "%-41s%-23s%s" % ("TaskName", "Next Run Time", "Status"),
                     "=" * 40 + " " + "=" * 22 + " " + "=" * 15, "%-41s%-23s%s" % (name, "N/A", "Ready"), ""]
    else:
        raise HostError("ERROR: Invalid argument/option - '%s'." % " ".join(args))


# ---------------------------------------------------------------- powershell.exe

def tokenize(script):
    tokens, index = [], 0
    while index < len(script):
        char = script[index]
        if char.isspace():
            index += 1
        elif char in ";|,()":
            tokens.append(("op", char))
            index += 1
        elif char == "'":
            end, text = index + 1, []
            while True:
                if end >= len(script):
                    raise HostError("The string is missing the terminator: '.")
                if script[end] == "'" and script[end + 1:end + 2] == "'":
                    text.append("'")
                    end += 2
                elif script[end] == "'":
                    break
                else:
                    text.append(script[end])
                    end += 1
            tokens.append(("str", "".join(text)))
            index = end + 1
        else:
            end = index
            while end < len(script) and not script[end].isspace() and script[end] not in ";|,()'":
                end += 1
            tokens.append(("word", script[index:end]))
            index = end
    return tokens


def split_tokens(tokens, separator):
    parts, current, depth = [], [], 0
    for token in tokens:
        depth += {"(": 1, ")": -1}.get(token[1], 0) if token[0] == "op" else 0
        if token == ("op", separator) and depth == 0:
            parts.append(current)
            current = []
        else:
            current.append(token)
    return [part for part in parts + [current] if part]


def parse_atom(host, tokens, index):
    kind, text = tokens[index]
    if kind == "op" and text == "(":
        depth, end = 0, index
        while True:
            depth += {"(": 1, ")": -1}.get(tokens[end][1], 0) if tokens[end][0] == "op" else 0
            if depth == 0:
                break
            end += 1
        objects = run_pipeline(host, tokens[index + 1:end])
        return (objects[0] if len(objects) == 1 else objects), end + 1
    if kind == "word" and text.lower() in ("$true", "$false"):
        return text.lower() == "$true", index + 1
    return text, index + 1


def parse_command(host, tokens):
    name, parameters, index = tokens[0][1], {}, 1
    while index < len(tokens):
        kind, text = tokens[index]
        key = ""
        if kind == "word" and text.startswith("-") and not text[1:2].isdigit():
            key, index = text[1:].lower(), index + 1
            if index >= len(tokens) or (tokens[index][0] == "word" and tokens[index][1].startswith("-")):
                parameters[key] = True
                continue
        value, index = parse_atom(host, tokens, index)
        values = [value]
        while index < len(tokens) and tokens[index] == ("op", ","):
            value, index = parse_atom(host, tokens, index + 1)
            values.append(value)
        parameters[key] = values[0] if len(values) == 1 else values
    return name, parameters


def run_pipeline(host, tokens):
    objects = []
    for command in split_tokens(tokens, "|"):
        name, parameters = parse_command(host, command)
        handler = CMDLETS.get(name.lower())
        if handler is None:
            raise HostError("The term '%s' is not recognized as the name of a cmdlet, function, script file, or operable program." % name)
        try:
            objects = handler(host, parameters, objects) or []
        except HostError:
            if str(parameters.get("erroraction", "")).lower() != "silentlycontinue":
                raise
            objects = []
    return objects


def powershell(host, args):
    index = 0
    while index < len(args) and args[index].lower() != "-command":
        index += 2 if args[index].lower() == "-executionpolicy" else 1
    script = " ".join(args[index + 1:])
    if not script.strip():
        raise HostError("powershell.exe: no -Command script given")
    for statement in split_tokens(tokenize(script), ";"):
        for item in run_pipeline(host, statement):
            host.out.append(item if isinstance(item, str) else "\n".join("%s : %s" % pair for pair in item.items()))


def as_list(value):
    return value if isinstance(value, list) else [value]


def as_bool(value):
    return value is True or str(value).lower() == "true"


def as_action(value):
    if str(value).lower() not in ACTION_NAMES:
        raise HostError("Cannot bind parameter. Cannot convert value \"%s\" to type Action." % value)
    return ACTION_NAMES[str(value).lower()]


def get_field(item, name):
    return next((value for key, value in item.items() if key.lower() == name.lower()), None)


def select_object(host, parameters, objects):
    names = as_list(parameters.get("property", parameters.get("")))
    return [dict((name, get_field(item, name)) for name in names) for item in objects]


def convert_to_json(host, parameters, objects):
    if not objects:
        return []
    value = objects[0] if len(objects) == 1 else objects
    return [json.dumps(value, separators=(",", ":")) if parameters.get("compress") else json.dumps(value, indent=4)]


def get_net_route(host, parameters, objects):
    if parameters.get("destinationprefix") != "0.0.0.0/0":
        raise HostError("Get-NetRoute: only -DestinationPrefix '0.0.0.0/0' is answered here.")
    routes = [{"InterfaceAlias": adapter["name"], "DestinationPrefix": "0.0.0.0/0", "RouteMetric": 0, "InterfaceMetric": adapter["metric"]}
              for adapter in host.state["adapters"] if adapter["connected"]]
    if not routes:
        raise HostError("Get-NetRoute : No matching MSFT_NetRoute objects found by CIM query for instances of the ROOT/StandardCimv2/MSFT_NetRoute class on the  CIM server.")
    return routes


def profile_json(profile):
    return {"Name": profile["Name"], "Enabled": 1 if profile["Enabled"] else 0,
            "DefaultInboundAction": ACTION_CODES[profile["DefaultInboundAction"].lower()],
            "DefaultOutboundAction": ACTION_CODES[profile["DefaultOutboundAction"].lower()],
            "NotifyOnListen": 1 if profile["NotifyOnListen"] else 0}


def get_net_firewall_profile(host, parameters, objects):
    return [profile_json(profile) for profile in host.state["firewallProfiles"]]


def set_net_firewall_profile(host, parameters, objects):
    names = [name.lower() for name in as_list(parameters.get("profile", parameters.get("name", "")))]
    for profile in host.state["firewallProfiles"]:
        if profile["Name"].lower() in names or "any" in names:
            for key, field in (("enabled", "Enabled"), ("notifyonlisten", "NotifyOnListen")):
                if key in parameters:
                    profile[field] = as_bool(parameters[key])
            for key, field in (("defaultinboundaction", "DefaultInboundAction"), ("defaultoutboundaction", "DefaultOutboundAction")):
                if key in parameters:
                    profile[field] = as_action(parameters[key])


def rule_json(rule):
    item = dict(rule)
    item.update({"Action": ACTION_CODES[rule["Action"].lower()], "Enabled": 1 if rule["Enabled"] else 2,
                 "Direction": 1 if rule["Direction"].lower() == "inbound" else 2})
    return item


def matching_rules(host, parameters):
    rules = host.state["firewallRules"]
    if "group" in parameters:
        found = [rule for rule in rules if rule.get("Group", "").lower() == str(parameters["group"]).lower()]
        what = "'Group' equal to '%s'" % parameters["group"]
    else:
        names = [str(name).lower() for name in as_list(parameters.get("name"))]
        found = [rule for rule in rules if rule["Name"].lower() in names]
        what = "'ID' equal to '%s'" % parameters.get("name")
    if not found:
        raise HostError("No MSFT_NetFirewallRule objects found with property %s." % what)
    return found


def new_net_firewall_rule(host, parameters, objects):
    if not parameters.get("displayname"):
        raise HostError("New-NetFirewallRule: -DisplayName is required.")
    name = parameters.get("name") or hashlib.sha1(str(time.time()).encode()).hexdigest()
    if any(rule["Name"].lower() == name.lower() for rule in host.state["firewallRules"]):
        raise HostError("New-NetFirewallRule : Cannot create a file when that file already exists.")
    rule = {"Name": name, "DisplayName": parameters["displayname"], "Group": parameters.get("group", ""),
            "Direction": parameters.get("direction", "Inbound"), "Action": as_action(parameters.get("action", "Allow")),
            "Enabled": as_bool(parameters.get("enabled", True)), "Protocol": parameters.get("protocol", "Any")}
    for key, field in (("program", "Program"), ("remoteaddress", "RemoteAddress"), ("remoteport", "RemotePort"),
                       ("localport", "LocalPort"), ("interfacealias", "InterfaceAlias")):
        if key in parameters:
            rule[field] = parameters[key] if key == "program" else [str(value) for value in as_list(parameters[key])]
    host.state["firewallRules"].append(rule)
    return [rule_json(rule)]


def get_net_firewall_rule(host, parameters, objects):
    return [rule_json(rule) for rule in matching_rules(host, parameters)]


def remove_net_firewall_rule(host, parameters, objects):
    for rule in matching_rules(host, parameters):
        host.state["firewallRules"].remove(rule)


def set_rules_enabled(enabled):
    def handler(host, parameters, objects):
        for rule in matching_rules(host, parameters):
            rule["Enabled"] = enabled
    return handler


def store_of(path):
    return re.sub(r"^cert:\\", "", str(path), flags=re.I).strip("\\").lower()


def certificate(host, thumbprint):
    found = next((cert for cert in host.state["certificates"] if cert["Thumbprint"].lower() == str(thumbprint).lower()), None)
    if found is None:
        raise HostError("The certificate %s was not found." % thumbprint)
    return found


def cert_json(cert):
    return {"Subject": cert["Subject"], "Thumbprint": cert["Thumbprint"]}


def get_child_item(host, parameters, objects):
    store = store_of(parameters.get("path", parameters.get("")))
    return [cert_json(cert) for cert in host.state["certificates"]
            if store in cert["Stores"] and (not parameters.get("codesigningcert") or cert["Type"] == "CodeSigningCert")]


def get_item(host, parameters, objects):
    path = store_of(parameters.get("path", parameters.get("")))
    store, _, thumbprint = path.rpartition("\\")
    cert = next((cert for cert in host.state["certificates"] if cert["Thumbprint"].lower() == thumbprint and store in cert["Stores"]), None)
    if cert is None:
        raise HostError("Get-Item : Cannot find path '%s' because it does not exist." % parameters.get("path", parameters.get("")))
    return [cert_json(cert)]


def new_self_signed_certificate(host, parameters, objects):
    subject = parameters["subject"] if str(parameters["subject"]).upper().startswith("CN=") else "CN=" + parameters["subject"]
    thumbprint = hashlib.sha1((subject + str(time.time_ns())).encode()).hexdigest().upper()
    cert = {"Subject": subject, "Thumbprint": thumbprint, "Type": parameters.get("type", "SSLServerAuthentication"),
            "Stores": [store_of(parameters.get("certstorelocation", "Cert:\\CurrentUser\\My"))]}
    host.state["certificates"].append(cert)
    return [cert_json(cert)]


def export_certificate(host, parameters, objects):
    cert = certificate(host, parameters["cert"]["Thumbprint"])
    with open(parameters["filepath"], "w") as handle:
        json.dump(cert_json(cert), handle)
    return [{"FullName": os.path.abspath(parameters["filepath"])}]


def import_certificate(host, parameters, objects):
    try:
        with open(parameters["filepath"]) as handle:
            cert = certificate(host, json.load(handle)["Thumbprint"])
    except (OSError, ValueError, KeyError):
        raise HostError("Import-Certificate : The system cannot find the file or read a certificate from it: %s" % parameters["filepath"])
    store = store_of(parameters.get("certstorelocation"))
    if store not in cert["Stores"]:
        cert["Stores"].append(store)
    return [cert_json(cert)]


def file_hash(path):
    if not os.path.isfile(path):
        raise HostError("Cannot find path '%s' because it does not exist." % path)
    with open(path, "rb") as handle:
        return hashlib.sha256(handle.read()).hexdigest()


def set_authenticode_signature(host, parameters, objects):
    path = os.path.abspath(parameters["filepath"])
    cert = certificate(host, parameters["certificate"]["Thumbprint"])
    if cert["Type"] != "CodeSigningCert":
        raise HostError("Set-AuthenticodeSignature : The certificate is not valid for code signing.")
    host.state["signedFiles"][path] = {"Hash": file_hash(path), "Thumbprint": cert["Thumbprint"]}
    return [{"Status": SIGNATURE_VALID, "Path": path}]


def get_authenticode_signature(host, parameters, objects):
    path = os.path.abspath(parameters.get("filepath", parameters.get("")))
    current = file_hash(path)
    trusted = [record for record in host.state["signedFiles"].values()
               if record["Hash"] == current and "localmachine\\root" in certificate(host, record["Thumbprint"])["Stores"]]
    status = SIGNATURE_VALID if trusted else SIGNATURE_HASH_MISMATCH if path in host.state["signedFiles"] else SIGNATURE_NOT_SIGNED
    return [{"Status": status, "Path": path}]


CMDLETS = {
    "select-object": select_object,
    "convertto-json": convert_to_json,
    "out-null": lambda host, parameters, objects: [],
    "get-netroute": get_net_route,
    "get-netfirewallprofile": get_net_firewall_profile,
    "set-netfirewallprofile": set_net_firewall_profile,
    "new-netfirewallrule": new_net_firewall_rule,
    "get-netfirewallrule": get_net_firewall_rule,
    "remove-netfirewallrule": remove_net_firewall_rule,
    "enable-netfirewallrule": set_rules_enabled(True),
    "disable-netfirewallrule": set_rules_enabled(False),
    "get-childitem": get_child_item,
    "get-item": get_item,
    "new-selfsignedcertificate": new_self_signed_certificate,
    "export-certificate": export_certificate,
    "import-certificate": import_certificate,
    "set-authenticodesignature": set_authenticode_signature,
    "get-authenticodesignature": get_authenticode_signature,
}

TOOLS = {"netsh": netsh, "sc": sc, "schtasks": schtasks, "powershell": powershell}
