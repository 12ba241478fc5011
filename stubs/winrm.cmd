#!/bin/sh
# Stand-in for Windows' winrm.cmd on the stand-in Windows machine. quickconfig reports the setup;
# set winrm/config/service @{RootSDDL="..."} stores rootSDDL in the Mono registry under
# $MONO_REGISTRY_PATH, at HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WSMAN\Service.
case "$1 $2" in
"quickconfig "*)
    echo "WinRM is set up for remote management: the WinRM service starts automatically and listens for WS-Management requests on HTTP."
    exit 0;;
"set winrm/config/service")
    case "$3" in
    "@{RootSDDL="*"}")
        sddl=$(printf '%s' "${3#@\{RootSDDL=}" | sed 's/}$//; s/"//g')
        key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/wsman/service"
        mkdir -p "$key"
        [ -f "$key/values.xml" ] || printf '<values>\n</values>\n' > "$key/values.xml"
        sed -i '/<value name="rootSDDL"/,/<\/value>/d; /<\/values>/d' "$key/values.xml"
        printf '<value name="rootSDDL"\ntype="string">%s</value>\n</values>\n' "$sddl" >> "$key/values.xml"
        echo "Service: RootSDDL = $sddl"
        exit 0;;
    esac;;
esac
echo "WSManFault: the command winrm $* is not supported here." >&2
exit 1
