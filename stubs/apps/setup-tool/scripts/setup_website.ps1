# Stand-in for the account website's setup script, which the wizard's Set Up Website step runs.
# The real script configures the Node.js website; this one only reports each step and changes
# nothing.
Write-Output "[stand-in] Checking Node.js installation"
Write-Output "[stand-in] Configuring environment"
Write-Output "[stand-in] Writing website configuration"
Write-Output "[stand-in] Setting up Next.js standalone"
exit 0
