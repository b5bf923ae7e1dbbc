fx_version 'cerulean'
game 'gta5'

client_script 'RenveVio.Client.net.dll'
server_script 'RenveVio.Server.net.dll'

ui_page 'html/index.html'

files {
    'TelleRen.Utilities.net.dll',
    'settings.ini',
    'zones.json',
    'menu.ini',
    'menu.json',
    'html/index.html'
}
