fx_version 'cerulean'
game 'common'

name 'rf-license'
version '1.2.0'

server_scripts {
    'http_bridge.lua',
    'rf-license.net.dll'
}
