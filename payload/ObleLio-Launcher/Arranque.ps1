# Placeholder for the launcher's own script, which is not part of this repository.
Write-Output "Arranque.ps1 en $PSScriptRoot"
