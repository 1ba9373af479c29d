# Stand-in for the account website's start script, which the wizard's Set Up Website step runs
# after setup_website.ps1. The real script starts the website; this one only reports the step.
Write-Output "[stand-in] Starting website"
exit 0
