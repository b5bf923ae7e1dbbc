fx_version 'cerulean'
game 'gta5'

client_script 'RenteRen.Client.net.dll'
server_script 'RenteRen.Server.net.dll'

files {
    'TelleRen.Utilities.net.dll',
    'settings.ini',
    'zones.json'
}
