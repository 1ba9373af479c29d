# Stand-in for the game server's bootstrap script, which the wizard's Install Services step runs.
# The real script restores the databases and registers the server's Windows services; this one
# only reports each step and changes nothing.
Write-Output "[stand-in] Checking administrator privileges"
Write-Output "[stand-in] Restoring databases"
Write-Output "[stand-in] Installing core services (Account, Login, Character)"
Write-Output "[stand-in] Installing WorldManager service"
Write-Output "[stand-in] Installing zone services (Z00-Z06)"
Write-Output "[stand-in] Patching server configuration and IP addresses"
exit 0
